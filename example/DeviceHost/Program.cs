/*
 * Runs a full walk-through against a simulated OPC DA server: a host-side DeviceOpcNet.Server
 * drives a monitor and two handshakes, and a second client plays the PLC on the same server. Every
 * event handler adds a line to a BlockingCollection, and Next blocks on it. Because of this, the
 * steps run strictly one after another, and any step that stalls ends the process with exit code
 * 1. The PLC side answers PC bits from its data-change callback by writing Receive and Complete.
 * The PLC-request part is driven by explicit PLC writes between the handshake calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DeviceService;
using DeviceService.Device;
using DeviceService.Handshake;
using OpcCom;

namespace DeviceHost
{
    /// <summary>
    /// 宿主示例：启动模拟 OPC DA 服务器，像 DeviceService 宿主一样使用 DeviceOpcNet.Server，
    /// 并用第二个 DeviceOpcNet.Server 扮演 PLC。
    /// 参数：[OPC 服务器主机 (默认 127.0.0.1)] [OPC 服务器名称 (默认 Simulated.OPCDA.1)]
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            string name = args.Length > 1 ? args[1] : "Simulated.OPCDA.1";
            SimulatedServer simulated = SimulatedServer.Start(host, name);
            Console.WriteLine("Simulated OPC DA server {0} started on {1}", name, host);

            DeviceOpcNet.Server server = new DeviceOpcNet.Server();
            // Prints the result of connecting to a name under which no SimulatedServer was
            // started, before connecting to the running one.
            Console.WriteLine("ConnectRemoteServer {0}: {1}", "NotRunning.OPCDA.1", server.ConnectRemoteServer(new DeviceServer { RemoteIP = host, ServerName = "NotRunning.OPCDA.1" }));
            Console.WriteLine("ConnectRemoteServer {0}: {1}", name, server.ConnectRemoteServer(new DeviceServer { RemoteIP = host, ServerName = name }));
            // Filled by ServerShutDown and drained by the final Next, so the program waits for the
            // shutdown reason before disconnecting.
            BlockingCollection<string> shutDown = new BlockingCollection<string>();
            server.ServerShutDown += reason => shutDown.Add("ServerShutDown: " + reason);

            // PLC：同一服务器上的第二个客户端
            DeviceOpcNet.Server plc = new DeviceOpcNet.Server();
            plc.ConnectRemoteServer(new DeviceServer { RemoteIP = host, ServerName = name });
            // Each client gets its own channel object, but both are built by NewChannel, so item
            // IDs and client handles match.
            Channel<Group<Item>> channel = NewChannel();
            Channel<Group<Item>> plcChannel = NewChannel();

            // PC 请求：PLC 见 Start、Request ON 时写 Receive、Complete ON，见 Request OFF 时写 OFF
            bool[] pcBits = new bool[5];
            // Declared before assignment so the callback can write through the group that
            // CreateGroup returns.
            IOPCGroup plcPC = null;
            plcPC = plc.CreateGroup(plcChannel, "PC", (subscriptionHandle, requestHandle, values) =>
            {
                foreach (Item value in values)
                {
                    // Indexed by ClientHandle 1 to 4 (Start, Request, Receive, Complete), so the
                    // array has 5 entries and index 0 is unused.
                    pcBits[value.ClientHandle] = value.BooleanValue;
                }
                // With Start and Request ON and Receive still OFF, writes "1" to Receive and
                // Complete. The !pcBits[3] test stops the write from repeating once Receive reads
                // back ON.
                if (pcBits[1] && pcBits[2] && !pcBits[3])
                {
                    PLCWrite(plcPC, "1", 3, 4);
                }
                else if (!pcBits[2] && pcBits[3])
                {
                    // Request OFF while Receive is still ON: clears Receive and Complete. For
                    // example, bits S1 R0 Rc1 lead to "0" being written to handles 3 and 4.
                    PLCWrite(plcPC, "0", 3, 4);
                }
            });

            // 监控 PC 组的 Start 位
            BlockingCollection<string> monitorEvents = new BlockingCollection<string>();
            IMonitorDevice monitor = server.CreateMonitor("Monitor");
            monitor.MonitorName = "PC.Start";
            monitor.DeviceActionComplete += e => monitorEvents.Add(string.Format("Monitor {0}: DeviceActionComplete({1})", monitor.MonitorName, e));
            Group<Item> monitorGroup = new Group<Item> { Name = "Monitor", UpdateRate = 50, DataChange = true, ListItems = new List<Item> { new Item { Name = "Start", ItemID = "Line1.PC.Start", ClientHandle = 1 } } };
            // The group holds one item, so values[0] is Start, and each change is passed on as the
            // monitor's DeviceValue.
            server.CreateGroup(monitorGroup, (subscriptionHandle, requestHandle, values) => monitor.DeviceValue = values[0].BooleanValue);

            BlockingCollection<string> pcEvents = new BlockingCollection<string>();
            IPCRequestHandshake pc = server.CreatePCRequestHandshake(channel, "PC");
            pc.DeviceActionComplete += e => pcEvents.Add(string.Format("PC-request handshake: DeviceActionComplete({0})", e));
            // After starting the PC request, waits for one handshake event and then two monitor
            // events.
            pc.DeviceAction();
            Next(pcEvents);
            Next(monitorEvents);
            Next(monitorEvents);

            BlockingCollection<string> plcEvents = new BlockingCollection<string>();
            // No callback, because this group is only used to write the PLC bits.
            IOPCGroup plcPLC = plc.CreateGroup(plcChannel, "PLC", null);
            IPLCRepuestHandshake plcRequest = server.CreatePLCRepuestHandshake(channel, "PLC");
            plcRequest.DeviceActionComplete += e => plcEvents.Add(string.Format("PLC-request handshake: DeviceActionComplete({0})", e));
            plcRequest.ReceiveONComplete += e => plcEvents.Add(string.Format("PLC-request handshake: ReceiveONComplete({0})", e));
            plcRequest.RequestOFFComplete += e => plcEvents.Add(string.Format("PLC-request handshake: RequestOFFComplete({0})", e));
            plcRequest.ReceiveOFFComplete += e => plcEvents.Add(string.Format("PLC-request handshake: ReceiveOFFComplete({0})", e));
            plcRequest.StartOFFComplete += e => plcEvents.Add(string.Format("PLC-request handshake: StartOFFComplete({0})", e));
            // PLC raises Start (1) and Request (2) together. The handshake should answer with its
            // first event.
            PLCWrite(plcPLC, "1", 1, 2);
            Next(plcEvents);
            plcRequest.ReceiveON();
            Next(plcEvents);
            // Called before the PLC clears Request, then the RequestOFFComplete line is awaited.
            plcRequest.GetRequestOFF();
            PLCWrite(plcPLC, "0", 2);
            Next(plcEvents);
            plcRequest.ReceiveOFF();
            Next(plcEvents);
            // Same order for Start: the handshake call first, then the PLC write, then the wait.
            plcRequest.GetStartOFF();
            PLCWrite(plcPLC, "0", 1);
            Next(plcEvents);

            // Shutting the simulated server down raises ServerShutDown on the host, which
            // Next(shutDown) waits for.
            simulated.Shutdown("simulation ended");
            Next(shutDown);
            Console.WriteLine("DisConnectRemoteServer: {0}", server.DisConnectRemoteServer());
            plc.Dispose();
            return 0;
        }

        /// <summary>
        /// 通道 Line1：组 PC 和 PLC，各四个布尔项 1 Start、2 Request、3 Receive、4 Complete
        /// </summary>
        private static Channel<Group<Item>> NewChannel()
        {
            // Item i gets ClientHandle i+1, so Start=1 … Complete=4, and ItemID is "group.item",
            // such as "PC.Request". Each group's SubscriptionHandle is its own name.
            string[] names = { "Start", "Request", "Receive", "Complete" };
            return new Channel<Group<Item>>
            {
                Name = "Line1",
                ListItems = new[] { "PC", "PLC" }.Select(group => new Group<Item>
                {
                    Name = group,
                    SubscriptionHandle = group,
                    UpdateRate = 50,
                    DataChange = true,
                    ListItems = names.Select((item, i) => new Item { Name = item, ItemID = group + "." + item, ClientHandle = i + 1 }).ToList()
                }).ToList()
            };
        }

        /// <summary>
        /// Items carry only ClientHandle and Value. For example, PLCWrite(g, "1", 3, 4) writes "1"
        /// to Receive and Complete in one SyncWrite.
        /// </summary>
        private static void PLCWrite(IOPCGroup group, string value, params int[] clientHandles)
        {
            group.SyncWrite(clientHandles.Select(clientHandle => new Item { ClientHandle = clientHandle, Value = value }).ToArray());
        }

        /// <summary>
        /// 等待并打印下一个事件；超时退出
        /// </summary>
        private static void Next(BlockingCollection<string> events)
        {
            string e;
            // Waits up to 5000 ms. On timeout, Environment.Exit(1) ends the process, so the print
            // below only runs for a received event.
            if (!events.TryTake(out e, 5000))
            {
                Console.WriteLine("Timed out waiting for the next event");
                Environment.Exit(1);
            }
            Console.WriteLine(e);
        }
    }
}
