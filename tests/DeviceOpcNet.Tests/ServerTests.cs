/*
 * Tests run Server against simulated OPC servers started through the Simulated helpers, with each
 * test using its own server name so tests do not share state. Where two Server instances connect
 * to the same simulated server, one plays the plugin that subscribes to a group and the other
 * plays a PLC that writes the same item IDs. Reports reach the test through a BlockingCollection
 * filled by the data-change handler. Each test then waits for a matching item or asserts that none
 * arrives within a timeout.
 */
using System.Collections.Concurrent;
using DeviceService;
using DeviceService.Device;
using OpcCom;
using Xunit;
using static DeviceOpcNet.Tests.Simulated;

namespace DeviceOpcNet.Tests
{
    public class ServerTests
    {
        [Fact]
        public void ConnectedGroupReportsWritesOfAnotherClientDecodedByByte()
        {
            Start("ServerTests.DataChange");
            using (Server plugin = Connect("ServerTests.DataChange"))
            using (Server plc = Connect("ServerTests.DataChange"))
            {
                // Group items get ClientHandles 1, 2, 3 and Bytes 0, 1, 2, so handle 3 is the item
                // whose Byte is 2; waiting for it confirms the initial report arrived with value
                // "0".
                BlockingCollection<Item> changed = new BlockingCollection<Item>();
                Assert.NotNull(plugin.CreateGroup(NewGroup("Line", 0, 1, 2), Into(changed)));
                Assert.Equal("0", WaitFor(changed, i => i.ClientHandle == 3).Value);

                IOPCGroup writer = plc.CreateGroup(NewGroup("Line", 0, 1, 2), null);
                // The writer's group reuses the same item IDs, so its writes reach the plugin's
                // subscription as data changes; handle 1 is written as the string "1" and handle 2
                // as the number 42.
                writer.SyncWrite(new[] { new Item { ClientHandle = 1, Value = "1" }, new Item { ClientHandle = 2, Value = 42 } });

                // Handle 1 has Byte 0 and is checked through BooleanValue, while handle 2 has Byte
                // 1 and is checked through DecimalValue, even though Value comes back as the
                // string "42".
                WaitFor(changed, i => i.ClientHandle == 1 && i.BooleanValue);
                Item number = WaitFor(changed, i => i.ClientHandle == 2);
                Assert.Equal("42", number.Value);
                Assert.Equal(42, number.DecimalValue);
            }
        }

        [Fact]
        public void ConnectRemoteServerFindsOnlyARunningServerOfThatNameOnThatHost()
        {
            SimulatedServer simulated = Start("ServerTests.Connect");
            SimulatedServer.Start("opc-host", "ServerTests.Remote");
            // A name is found only on the host where it was started, so a name started on
            // "opc-host" fails on 127.0.0.1.
            Assert.False(new Server().ConnectRemoteServer(new DeviceServer { RemoteIP = "127.0.0.1", ServerName = "ServerTests.Missing" }));
            Assert.False(new Server().ConnectRemoteServer(new DeviceServer { RemoteIP = "127.0.0.1", ServerName = "ServerTests.Remote" }));
            Server server = new Server();
            Assert.True(server.ConnectRemoteServer(new DeviceServer { RemoteIP = "opc-host", ServerName = "ServerTests.Remote" }));
            // A Server already connected still answers false for a name that is not running.
            Assert.False(server.ConnectRemoteServer(new DeviceServer { RemoteIP = "opc-host", ServerName = "ServerTests.Missing" }));
            simulated.Shutdown("stopped");
            Assert.False(new Server().ConnectRemoteServer(new DeviceServer { RemoteIP = "127.0.0.1", ServerName = "ServerTests.Connect" }));
        }

        [Fact]
        public void ServerShutDownGivesTheServersReason()
        {
            SimulatedServer simulated = Start("ServerTests.ShutDown");
            using (Server server = Connect("ServerTests.ShutDown"))
            {
                string reason = null;
                server.ServerShutDown += r => reason = r;
                simulated.Shutdown("maintenance");
                // The reason is asserted right after Shutdown, so the handler must run before
                // Shutdown returns.
                Assert.Equal("maintenance", reason);
            }
        }

        [Fact]
        public void DisConnectRemoteServerStopsTheGroupsReports()
        {
            Start("ServerTests.DisConnect");
            // A Server that never connected has nothing to disconnect and answers false.
            Assert.False(new Server().DisConnectRemoteServer());
            Server plugin = Connect("ServerTests.DisConnect");
            using (Server plc = Connect("ServerTests.DisConnect"))
            {
                BlockingCollection<Item> changed = new BlockingCollection<Item>();
                plugin.CreateGroup(NewGroup("Line", 0), Into(changed));
                // Draining the initial report means the later TryTake can only see reports caused
                // by the write.
                WaitFor(changed, i => true);
                Assert.True(plugin.DisConnectRemoteServer());
                plc.CreateGroup(NewGroup("Line", 0), null).SyncWrite(new[] { new Item { ClientHandle = 1, Value = true } });
                Item item;
                Assert.False(changed.TryTake(out item, 300));
            }
        }

        [Fact]
        public void CreateGroupAnswersNullForAnExistingOrUnknownGroupName()
        {
            Start("ServerTests.CreateGroup");
            using (Server server = Connect("ServerTests.CreateGroup"))
            {
                Channel<Group<Item>> channel = Line1(NewGroup("PC", 0));
                // Once a group name has been created, creating it again returns null, and so does
                // a name the channel does not hold.
                Assert.NotNull(server.CreateGroup(channel, "PC", null));
                Assert.Null(server.CreateGroup(channel, "PC", null));
                Assert.Null(server.CreateGroup(channel, "PLC", null));
                // The group created without a channel does not clash with the channel's "PC",
                // since the channel group is named "Line1_PC", as the next test shows.
                Assert.NotNull(server.CreateGroup(NewGroup("PC", 0), null));
                Assert.Null(server.CreateGroup(NewGroup("PC", 0), null));
            }
        }

        [Fact]
        public void RemovedGroupNoLongerExistsNorReports()
        {
            Start("ServerTests.RemoveGroup");
            using (Server plugin = Connect("ServerTests.RemoveGroup"))
            using (Server plc = Connect("ServerTests.RemoveGroup"))
            {
                BlockingCollection<Item> changed = new BlockingCollection<Item>();
                plugin.CreateGroup(Line1(NewGroup("PC", 0)), "PC", Into(changed));
                WaitFor(changed, i => true);
                Assert.True(plugin.ExistGroup("Line1_PC"));
                Assert.True(plugin.RemoveGroup("Line1_PC"));
                Assert.False(plugin.ExistGroup("Line1_PC"));
                // Removing a group a second time answers false, as ExistGroup already does.
                Assert.False(plugin.RemoveGroup("Line1_PC"));
                plc.CreateGroup(Line1(NewGroup("PC", 0)), "PC", null).SyncWrite(new[] { new Item { ClientHandle = 1, Value = true } });
                Item item;
                Assert.False(changed.TryTake(out item, 300));
            }
        }
    }
}
