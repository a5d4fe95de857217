using System;
using System.Collections.Concurrent;
using System.Linq;
using DeviceService.Device;
using DeviceService.NetWork.ReceiveEvent;
using OpcCom;
using Xunit;

namespace DeviceOpcNet.Tests
{
    /// <summary>
    /// Starts a simulated OPC DA server of its own for a test and connects DeviceOpcNet.Server to it as the host does.
    /// </summary>
    internal static class Simulated
    {
        /// <summary>
        /// Every simulated test server runs on the local host.
        /// </summary>
        internal static SimulatedServer Start(string serverName)
        {
            return SimulatedServer.Start("127.0.0.1", serverName);
        }

        internal static Server Connect(string serverName)
        {
            Server server = new Server();
            // Asserting here makes a test fail at the connection rather than at some later step.
            Assert.True(server.ConnectRemoteServer(new DeviceServer { RemoteIP = "127.0.0.1", ServerName = serverName }));
            return server;
        }

        /// <summary>A group named name with one item a Byte, ClientHandle 1, 2, ... and ItemID name.1, name.2, ...</summary>
        internal static Group<Item> NewGroup(string name, params int[] bytes)
        {
            return new Group<Item>
            {
                Name = name,
                UpdateRate = 20,
                DataChange = true,
                ListItems = bytes.Select((b, i) => new Item { ClientHandle = i + 1, ItemID = name + "." + (i + 1), Byte = b }).ToList()
            };
        }

        /// <summary>The channel Line1 holding the groups.</summary>
        internal static Channel<Group<Item>> Line1(params Group<Item>[] groups)
        {
            return new Channel<Group<Item>> { Name = "Line1", ListItems = groups.ToList() };
        }

        /// <summary>A data-change handler that collects every item reported.</summary>
        internal static DataChangeEventHandler Into(BlockingCollection<Item> received)
        {
            return (subscriptionHandle, requestHandle, values) => { foreach (Item value in values) received.Add(value); };
        }

        /// <summary>Takes items until one matches, for at most five seconds.</summary>
        internal static T WaitFor<T>(BlockingCollection<T> received, Func<T, bool> match)
        {
            // One deadline covers every take, so items that do not match cannot stretch the wait
            // past five seconds.
            DateTime until = DateTime.Now.AddSeconds(5);
            T item;
            // Clamped at 0, because a negative timeout makes TryTake throw, and -1 would wait
            // forever.
            while (received.TryTake(out item, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
            {
                if (match(item))
                {
                    return item;
                }
            }
            // Reached when the deadline passes with nothing taken, or with nothing that matches.
            throw new TimeoutException();
        }
    }
}
