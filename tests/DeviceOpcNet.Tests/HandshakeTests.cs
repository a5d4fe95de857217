/*
 * Tests the device monitor, the handshake types and the Dountdown timer. Most tests connect two
 * Servers to one simulated server under the same name, so they share its items. One connection
 * acts as the PLC and writes the bits; the other holds the handshake under test.
 * FailingFirstWriteServer and FailingFirstWriteGroup stand in for a PLC's server whose first
 * asynchronous write under each request handle fails. With them, resending and disposal can be
 * tested without any server. Events arrive on other threads and are collected in
 * BlockingCollections, except where a test shows they come back before the call returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceOpcNet.Handshake;
using DeviceService;
using DeviceService.Device;
using DeviceService.Handshake;
using DeviceService.NetWork.ReceiveEvent;
using Xunit;
using static DeviceOpcNet.Tests.Simulated;

namespace DeviceOpcNet.Tests
{
    public class HandshakeTests
    {
        [Fact]
        public void MonitorRaisesOnlyWhenTheBitChangesAndLogsIt()
        {
            // The monitor logs to Log/<yyyyMMdd>_DEBUG_<LogName>.log under the test's base
            // directory. The file is deleted first so the check below only sees this run.
            string log = Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + "_DEBUG_HandshakeTests.Monitor.log");
            if (File.Exists(log))
            {
                File.Delete(log);
            }
            // The monitor is made on a Server that was never connected.
            IMonitorDevice monitor = new Server().CreateMonitor("HandshakeTests.Monitor");
            monitor.MonitorName = "Start";
            List<object> events = new List<object>();
            // DeviceActionComplete passes the new state as "1" or "0".
            monitor.DeviceActionComplete += e => events.Add(e);
            // Trace: false raises nothing, so it matches the starting state; true raises "1"; the
            // repeated true raises nothing; false raises "0". The result is exactly {"1", "0"}.
            monitor.DeviceValue = false;
            monitor.DeviceValue = true;
            monitor.DeviceValue = true;
            monitor.DeviceValue = false;
            Assert.Equal(new object[] { "1", "0" }, events);
            // Each log line is prefixed with MonitorName.
            Assert.Contains("Start=>DeviceValue ON", File.ReadAllText(log));
        }

        [Fact]
        public void PCRequestHandshakeRunsThroughThePLCsAnswers()
        {
            Start("HandshakeTests.PCRequest");
            // plugin holds the handshake, and plc plays the PLC on the same items.
            using (Server plugin = Connect("HandshakeTests.PCRequest"))
            using (Server plc = Connect("HandshakeTests.PCRequest"))
            {
                // the PLC holds Receive and Complete equal to Request while Start is on
                bool[] bits = new bool[5];
                // plcGroup is declared before it is assigned because the lambda below captures it,
                // and C# forbids using a variable inside its own initializer.
                IOPCGroup plcGroup = null;
                // Line1 wraps the group in a channel, so the channel overload can find it by the
                // name "PC". The items take handles 1 to 4, matching the bits array, whose index 0
                // goes unused.
                plcGroup = plc.CreateGroup(Line1(NewGroup("PC", 0, 0, 0, 0)), "PC", (subscriptionHandle, requestHandle, values) =>
                {
                    foreach (Item value in values)
                    {
                        bits[value.ClientHandle] = value.BooleanValue;
                    }
                    // When Start (1) is on and Request (2) differs from Receive (3), the simulated
                    // PLC copies Request into Receive and Complete. It turns them on when the PC
                    // raises Request and off when the PC drops it.
                    if (bits[1] && bits[2] != bits[3])
                    {
                        plcGroup.SyncWrite(new[] { new Item { ClientHandle = 3, Value = bits[2] }, new Item { ClientHandle = 4, Value = bits[2] } });
                    }
                });
                BlockingCollection<object> done = new BlockingCollection<object>();
                IPCRequestHandshake handshake = plugin.CreatePCRequestHandshake(Line1(NewGroup("PC", 0, 0, 0, 0)), "PC");
                handshake.DeviceActionComplete += e => done.Add(e);
                handshake.DeviceAction();
                // A handshake that runs to the end completes with "0".
                Assert.Equal("0", WaitFor(done, e => true));
                // At the end of the handshake, all four bits are off again.
                Assert.All(plcGroup.SyncRead(null), i => Assert.False(i.BooleanValue));
            }
        }

        [Fact]
        public void PCRequestHandshakeOfFewerThanFourItemsCompletesWithOne()
        {
            Start("HandshakeTests.PCShort");
            using (Server plugin = Connect("HandshakeTests.PCShort"))
            {
                // Covers both a group of three items and a group with no items.
                foreach (Group<Item> group in new[] { NewGroup("Short", 0, 0, 0), new Group<Item> { Name = "NoItems" } })
                {
                    IPCRequestHandshake handshake = plugin.CreatePCRequestHandshake(group);
                    object result = null;
                    // result is checked right after DeviceAction without waiting, so for these
                    // groups the event is raised before DeviceAction returns.
                    handshake.DeviceActionComplete += e => result = e;
                    handshake.DeviceAction();
                    Assert.Equal("1", result);
                    ((IDisposable)handshake).Dispose();
                }
            }
        }

        [Fact]
        public void HandshakesOfAGroupNotInTheChannelAreNullAndLogged()
        {
            // Errors go to Log/<yyyyMMdd>_HandshakeErrorLog_<name>.log. The file is cleared first.
            string log = Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + "_HandshakeErrorLog_HandshakeTests.Missing.log");
            if (File.Exists(log))
            {
                File.Delete(log);
            }
            Start("HandshakeTests.Missing");
            using (Server plugin = Connect("HandshakeTests.Missing"))
            {
                // The channel holds only a group named "PC", so looking up
                // "HandshakeTests.Missing" finds nothing and both factories return null.
                Assert.Null(plugin.CreatePCRequestHandshake(Line1(NewGroup("PC", 0, 0, 0, 0)), "HandshakeTests.Missing"));
                Assert.Null(plugin.CreatePLCRepuestHandshake(Line1(NewGroup("PLC", 0, 0, 0, 0)), "HandshakeTests.Missing"));
                // The logged text matches the message of the exception that LINQ's First or Single
                // throws on an empty sequence.
                Assert.Contains("Sequence contains no element", File.ReadAllText(log));
            }
        }

        [Fact]
        public void DisposedHandshakesWriteNoMoreWhenALateWriteFails()
        {
            FailingFirstWriteGroup group = new FailingFirstWriteGroup { DeviceGroup = NewGroup("Late", 0, 0, 0, 0) };
            FailingFirstWriteServer server = new FailingFirstWriteServer { Group = group };
            // Both handshakes hook the fake group when they are built, and each is disposed at
            // once.
            new PCRequestHandshake(server, group.DeviceGroup).Dispose();
            new PLCRepuestHandshake(server, group.DeviceGroup).Dispose();
            // This write under handle 1 fails, because it is the first write under that handle. A
            // live handshake would resend it, as the retry test below shows.
            group.AsyncWrite(group.DeviceGroup.ListItems.ToArray(), 1);
            // Leaves time for any resend, which would run on another thread.
            Thread.Sleep(300);
            // Only the one write is recorded, so neither disposed handshake wrote again.
            Assert.Equal(new object[] { 1 }, group.Written);
        }

        [Fact]
        public void PLCRequestHandshakeAnswersEachStep()
        {
            Start("HandshakeTests.PLCRequest");
            using (Server plugin = Connect("HandshakeTests.PLCRequest"))
            using (Server plc = Connect("HandshakeTests.PLCRequest"))
            {
                // The PLC side listens to no reports; it only writes and reads the four bits.
                IOPCGroup plcGroup = plc.CreateGroup(NewGroup("PLC", 0, 0, 0, 0), null);
                IPLCRepuestHandshake handshake = plugin.CreatePLCRepuestHandshake(NewGroup("PLC", 0, 0, 0, 0));
                BlockingCollection<string> events = new BlockingCollection<string>();
                handshake.DeviceActionComplete += e => events.Add("DeviceAction" + e);
                handshake.ReceiveONComplete += e => events.Add("ReceiveON" + e);
                handshake.RequestOFFComplete += e => events.Add("RequestOFF" + e);
                handshake.ReceiveOFFComplete += e => events.Add("ReceiveOFF" + e);
                handshake.StartOFFComplete += e => events.Add("StartOFF" + e);

                // The PLC raises Start (1) and Request (2), which the handshake answers with
                // DeviceActionComplete "0".
                plcGroup.SyncWrite(new[] { new Item { ClientHandle = 1, Value = true }, new Item { ClientHandle = 2, Value = true } });
                Assert.Equal("DeviceAction0", WaitFor(events, e => true));
                handshake.ReceiveON();
                Assert.Equal("ReceiveON0", WaitFor(events, e => true));
                // ReceiveON sets handles 3 and 4, the last two items.
                Assert.Equal(new[] { true, true }, plcGroup.SyncRead(null).Skip(2).Select(i => i.BooleanValue));
                // GetRequestOFF arms the wait for the PLC to drop Request, and the write on the
                // next line triggers it.
                handshake.GetRequestOFF();
                plcGroup.SyncWrite(new[] { new Item { ClientHandle = 2, Value = false } });
                Assert.Equal("RequestOFF0", WaitFor(events, e => true));
                handshake.ReceiveOFF();
                Assert.Equal("ReceiveOFF0", WaitFor(events, e => true));
                // ReceiveOFF clears handles 3 and 4 again.
                Assert.Equal(new[] { false, false }, plcGroup.SyncRead(null).Skip(2).Select(i => i.BooleanValue));
                // GetStartOFF waits in the same way for the PLC to drop Start.
                handshake.GetStartOFF();
                plcGroup.SyncWrite(new[] { new Item { ClientHandle = 1, Value = false } });
                Assert.Equal("StartOFF0", WaitFor(events, e => true));
            }
        }

        [Fact]
        public void PLCRequestHandshakeWritesReceiveAgainWhenThePLCFailsTheWrite()
        {
            FailingFirstWriteGroup group = new FailingFirstWriteGroup { DeviceGroup = NewGroup("PLC", 0, 0, 0, 0) };
            // Built directly on the fake server. Its CreateGroup hands back the failing group
            // whatever it is given.
            IPLCRepuestHandshake handshake = new PLCRepuestHandshake(new FailingFirstWriteServer { Group = group }, group.DeviceGroup);
            BlockingCollection<string> events = new BlockingCollection<string>();
            handshake.ReceiveONComplete += e => events.Add("ReceiveON" + e);
            handshake.ReceiveOFFComplete += e => events.Add("ReceiveOFF" + e);
            handshake.ReceiveON();
            // ReceiveONComplete is raised only after the resent write succeeds.
            Assert.Equal("ReceiveON0", WaitFor(events, e => true));
            handshake.ReceiveOFF();
            Assert.Equal("ReceiveOFF0", WaitFor(events, e => true));
            // ReceiveON writes under request handle 1 and ReceiveOFF writes under 0. Each first
            // write fails and is sent once more, giving 1, 1, 0, 0.
            Assert.Equal(new object[] { 1, 1, 0, 0 }, group.Written);
        }

        [Fact]
        public void GetRequestOFFAndGetStartOFFAnswerAtOnceWhenTheBitIsOff()
        {
            Start("HandshakeTests.AlreadyOff");
            using (Server plugin = Connect("HandshakeTests.AlreadyOff"))
            {
                // The server is fresh, so every bit starts off.
                IPLCRepuestHandshake handshake = plugin.CreatePLCRepuestHandshake(Line1(NewGroup("PLC", 0, 0, 0, 0)), "PLC");
                List<string> events = new List<string>();
                handshake.RequestOFFComplete += e => events.Add("RequestOFF");
                handshake.StartOFFComplete += e => events.Add("StartOFF");
                handshake.GetRequestOFF();
                handshake.GetStartOFF();
                // With the bits already off, both events are raised inside the calls, in call
                // order. That is why a plain List is enough and nothing is awaited.
                Assert.Equal(new[] { "RequestOFF", "StartOFF" }, events);
            }
        }

        [Fact]
        public void DountdownRaisesOnceAfterItsTimeAndNotAfterStop()
        {
            // The argument 1 gives about one second, as the 950–3000 ms range below checks.
            Dountdown running = new Dountdown(1);
            Dountdown stopped = new Dountdown(1);
            BlockingCollection<object> elapsed = new BlockingCollection<object>();
            int stoppedElapsed = 0;
            running.TimeElapsedComplete += e => elapsed.Add(e);
            stopped.TimeElapsedComplete += e => Interlocked.Increment(ref stoppedElapsed);
            Stopwatch watch = Stopwatch.StartNew();
            running.Start("resend");
            // This timer is stopped at once, so it must never fire.
            stopped.Start();
            stopped.Stop();
            // The arguments passed to Start come back as an object array with the elapsed event.
            Assert.Equal(new object[] { "resend" }, (object[])WaitFor(elapsed, e => true));
            Assert.InRange(watch.ElapsedMilliseconds, 950, 3000);
            // After a further 1.2 s nothing more has arrived, so the running timer fires once and
            // does not repeat.
            Thread.Sleep(1200);
            Assert.Empty(elapsed);
            Assert.Equal(0, stoppedElapsed);
        }

        /// <summary>A PLC's server that hands out one group, which fails the first asynchronous write of each request handle.</summary>
        private class FailingFirstWriteServer : IOPCServer
        {
            /// <summary>
            /// CreateGroup(Group, DataChange) ignores both arguments and returns this group. The
            /// other members throw, and the events drop their subscribers.
            /// </summary>
            public IOPCGroup Group;
            public event GlobalDataChangeEventHandler GlobalDataChange { add { } remove { } }
            public event ServerShutDownArgs ServerShutDown { add { } remove { } }
            public bool ConnectionStatus { get; set; }
            public IOPCGroup CreateGroup(Group<Item> Group, DataChangeEventHandler DataChange) { return this.Group; }
            public IOPCGroup CreateGroup(Channel<Group<Item>> Channel, string GroupName, DataChangeEventHandler DataChange) { throw new NotSupportedException(); }
            public bool ConnectRemoteServer(DeviceServer DeviceServer) { throw new NotSupportedException(); }
            public bool DisConnectRemoteServer() { throw new NotSupportedException(); }
            public bool RemoveGroup(string GroupName) { throw new NotSupportedException(); }
            public bool ExistGroup(string GroupName) { throw new NotSupportedException(); }
            public IMonitorDevice CreateMonitor(string LogName) { throw new NotSupportedException(); }
            public IPCRequestHandshake CreatePCRequestHandshake(Group<Item> Group) { throw new NotSupportedException(); }
            public IPCRequestHandshake CreatePCRequestHandshake(Channel<Group<Item>> Channel, string GroupName) { throw new NotSupportedException(); }
            public IPLCRepuestHandshake CreatePLCRepuestHandshake(Group<Item> Group) { throw new NotSupportedException(); }
            public IPLCRepuestHandshake CreatePLCRepuestHandshake(Channel<Group<Item>> Channel, string GroupName) { throw new NotSupportedException(); }
        }

        private class FailingFirstWriteGroup : IOPCGroup
        {
            /// <summary>The request handle of every write, in order.</summary>
            public List<object> Written = new List<object>();
            public string GroupName { get; set; }
            public Group<Item> DeviceGroup { get; set; }
            /// <summary>
            /// Read completions are never raised; adding or removing a handler does nothing.
            /// </summary>
            public event AsyncReadCompleteEventHandler AsyncReadComplete { add { } remove { } }
            public event AsyncWriteCompleteEventHandler AsyncWriteComplete;
            public void AsyncWrite(Item[] ItemValues, object requestHandle)
            {
                // A write succeeds only if its request handle was seen before, so the first write
                // under each handle fails and any repeat succeeds.
                bool succeeded = Written.Contains(requestHandle);
                Written.Add(requestHandle);
                Item[] results = ItemValues.Select(i => new Item { ClientHandle = i.ClientHandle, ResultID = succeeded }).ToArray();
                // The completion is raised on a thread-pool thread, after AsyncWrite has returned,
                // so the handshake's answer arrives asynchronously.
                Task.Run(() => AsyncWriteComplete(results, requestHandle));
            }
            public Item[] SyncWrite(Item[] ItemValues) { throw new NotSupportedException(); }
            public Item[] SyncRead(Item[] ItemValues) { throw new NotSupportedException(); }
            public void AsyncRead(Item[] ItemValues, object requestHandle) { throw new NotSupportedException(); }
            public void Refresh() { throw new NotSupportedException(); }
            public void Refresh(object requestHandle) { throw new NotSupportedException(); }
            public bool ResetDeviceGroupValue() { throw new NotSupportedException(); }
        }
    }
}
