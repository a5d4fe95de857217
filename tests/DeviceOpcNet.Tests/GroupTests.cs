/*
 * Checks how a group made through Server.CreateGroup writes, reads, refreshes and resets its items
 * on simulated OPC servers. Each test gives Start and Connect a name of its own, so its items stay
 * apart from other tests' items. The assertions show that NewGroup's items take client handles 1,
 * 2, 3… in the order of the type codes after the name (0 boolean, 1 integer, 2 floating). They
 * also show that SyncRead(null) returns the items in that order. Answers raised on other threads
 * are gathered in a BlockingCollection and taken with WaitFor.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using DeviceService;
using DeviceService.Device;
using Xunit;
using static DeviceOpcNet.Tests.Simulated;

namespace DeviceOpcNet.Tests
{
    public class GroupTests
    {
        [Fact]
        public void SyncWriteFailsOnlyTheValueThatDoesNotFitAndTheItemKeepsItsValue()
        {
            Start("GroupTests.SyncWrite");
            using (Server server = Connect("GroupTests.SyncWrite"))
            {
                // A null DataChange handler means the group's reports are never listened to.
                IOPCGroup group = server.CreateGroup(NewGroup("Line", 0, 1), null);
                // Seeds the integer item with 5, so the failing write below can be shown to leave
                // it unchanged.
                group.SyncWrite(new[] { new Item { ClientHandle = 2, Value = 5 } });
                // "1" converts to true for the boolean item. "five" cannot become an integer, so
                // only that item's write fails.
                Item[] results = group.SyncWrite(new[] { new Item { ClientHandle = 1, Value = "1" }, new Item { ClientHandle = 2, Value = "five" } });
                // Results come back in request order and carry each item's client handle, not a
                // server handle.
                Assert.Equal(new[] { 1, 2 }, results.Select(r => r.ClientHandle));
                // A failed write shows up as ResultID false, with no exception. The other item in
                // the same call still succeeds.
                Assert.Equal(new[] { true, false }, results.Select(r => r.ResultID));
                Item[] held = group.SyncRead(null);
                Assert.True(held[0].BooleanValue);
                // The value seeded above survives the rejected "five".
                Assert.Equal(5, held[1].DecimalValue);
            }
        }

        [Fact]
        public void SyncReadDecodesEachItemByItsByte()
        {
            Start("GroupTests.SyncRead");
            using (Server server = Connect("GroupTests.SyncRead"))
            {
                IOPCGroup group = server.CreateGroup(NewGroup("Line", 0, 1, 2), null);
                // A bool, a string and a double go to items of three different types. Each value
                // is converted to its item's type on write.
                group.SyncWrite(new[] { new Item { ClientHandle = 1, Value = true }, new Item { ClientHandle = 2, Value = "42" }, new Item { ClientHandle = 3, Value = 2.5 } });
                Item[] read = group.SyncRead(null);
                Assert.All(read, i => Assert.True(i.ResultID));
                Assert.True(read[0].BooleanValue);
                // An integer item's Value comes back as text, and DecimalValue holds the parsed
                // number.
                Assert.Equal("42", read[1].Value);
                Assert.Equal(42, read[1].DecimalValue);
                // A floating value is compared against 2.5.ToString() because its text depends on
                // the current culture (for example "2,5").
                Assert.Equal(2.5.ToString(), read[2].Value);
                // Passing items limits the read to those client handles. Here only handle 3 is
                // asked for and answered.
                Assert.Equal(3, group.SyncRead(new[] { new Item { ClientHandle = 3 } }).Single().ClientHandle);
            }
        }

        [Fact]
        public void AsyncWriteAnswersWithTheResultsAndTheRequestHandle()
        {
            Start("GroupTests.AsyncWrite");
            using (Server server = Connect("GroupTests.AsyncWrite"))
            {
                // One integer item, client handle 1.
                IOPCGroup group = server.CreateGroup(NewGroup("Line", 1), null);
                BlockingCollection<Tuple<Item[], object>> answers = new BlockingCollection<Tuple<Item[], object>>();
                // The handler gets the write results together with the request handle that was
                // passed to AsyncWrite.
                group.AsyncWriteComplete += (items, handle) => answers.Add(Tuple.Create(items, handle));
                group.AsyncWrite(new[] { new Item { ClientHandle = 1, Value = 7 } }, 11);
                // The predicate accepts any answer, so the first one to arrive is taken.
                Tuple<Item[], object> answer = WaitFor(answers, a => true);
                Assert.Equal(11, answer.Item2);
                Assert.True(answer.Item1.Single().ResultID);
                // The asynchronous write has already reached the server by the time its answer
                // arrives.
                Assert.Equal(7, group.SyncRead(null).Single().DecimalValue);
            }
        }

        [Fact]
        public void AsyncReadAnswersWithTheValuesAndTheRequestHandle()
        {
            Start("GroupTests.AsyncRead");
            using (Server server = Connect("GroupTests.AsyncRead"))
            {
                IOPCGroup group = server.CreateGroup(NewGroup("Line", 0, 1), null);
                // After this write, handle 1 (boolean) still reads 0 as DecimalValue and handle 2
                // reads 7, as asserted below.
                group.SyncWrite(new[] { new Item { ClientHandle = 2, Value = 7 } });
                BlockingCollection<Tuple<Item[], object>> answers = new BlockingCollection<Tuple<Item[], object>>();
                group.AsyncReadComplete += (items, handle) => answers.Add(Tuple.Create(items, handle));
                group.AsyncRead(null, 12);
                Tuple<Item[], object> answer = WaitFor(answers, a => true);
                Assert.Equal(12, answer.Item2);
                Assert.Equal(new[] { 0, 7 }, answer.Item1.Select(i => i.DecimalValue));
            }
        }

        [Fact]
        public void RefreshReportsEveryItemAgain()
        {
            Start("GroupTests.Refresh");
            using (Server server = Connect("GroupTests.Refresh"))
            {
                BlockingCollection<Tuple<object, Item[]>> reports = new BlockingCollection<Tuple<object, Item[]>>();
                // The DataChange handler keeps each report's request handle and values.
                IOPCGroup group = server.CreateGroup(NewGroup("Line", 0, 1), (subscriptionHandle, requestHandle, values) => reports.Add(Tuple.Create(requestHandle, values)));
                // This first report covers the items as first seen. It is drained so it is not
                // mistaken for the refresh answer.
                WaitFor(reports, r => true);
                // A refresh reports every item, even unchanged ones, and passes 13 back as the
                // request handle.
                group.Refresh(13);
                Tuple<object, Item[]> refreshed = WaitFor(reports, r => true);
                Assert.Equal(13, refreshed.Item1);
                Assert.Equal(new[] { 1, 2 }, refreshed.Item2.Select(i => i.ClientHandle));
                // The overload without a request handle still reports both items.
                group.Refresh();
                Assert.Equal(2, WaitFor(reports, r => true).Item2.Length);
            }
        }

        [Fact]
        public void ResetDeviceGroupValueClearsTheConfiguredValues()
        {
            // A Group made directly, not through CreateGroup, has nothing to reset and gives
            // false.
            Assert.False(new Group().ResetDeviceGroupValue());
            Start("GroupTests.Reset");
            using (Server server = Connect("GroupTests.Reset"))
            {
                Group<Item> configuration = NewGroup("Line", 0, 1);
                // Fills every value field so that each reset field can be checked.
                configuration.ListItems.ForEach(i => { i.Value = 3; i.BooleanValue = true; i.DecimalValue = 3; i.BinaryValue = new[] { '1' }; });
                // The reset works on the same configuration object that was handed to CreateGroup,
                // which is why its ListItems are checked below.
                Assert.True(server.CreateGroup(configuration, null).ResetDeviceGroupValue());
                Assert.All(configuration.ListItems, i =>
                {
                    // Value is reset to a boxed integer 0.
                    Assert.Equal(0, i.Value);
                    Assert.False(i.BooleanValue);
                    Assert.Equal(0, i.DecimalValue);
                    Assert.Null(i.BinaryValue);
                });
            }
        }
    }
}
