using System.Collections.Concurrent;
using DeviceService;
using DeviceService.Device;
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
                BlockingCollection<Item> changed = new BlockingCollection<Item>();
                Assert.NotNull(plugin.CreateGroup(NewGroup("Line", 0, 1, 2), (s, r, values) => { foreach (Item v in values) changed.Add(v); }));
                Assert.Equal("0", WaitFor(changed, i => i.ClientHandle == 3).Value);

                IOPCGroup writer = plc.CreateGroup(NewGroup("Line", 0, 1, 2), null);
                writer.SyncWrite(new[] { new Item { ClientHandle = 1, Value = "1" }, new Item { ClientHandle = 2, Value = 42 } });

                WaitFor(changed, i => i.ClientHandle == 1 && i.BooleanValue);
                Item number = WaitFor(changed, i => i.ClientHandle == 2);
                Assert.Equal("42", number.Value);
                Assert.Equal(42, number.DecimalValue);
            }
        }
    }
}
