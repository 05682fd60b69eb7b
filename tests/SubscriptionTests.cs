/*
 * Tests Subscription on open connections: a snapshot of stored entities followed by idle and then
 * live updates, selection by key value or by filter together with a mask, and a past-only
 * subscription that disposes itself after idle. Events are recorded as strings so their order can
 * be checked in one comparison.
 */
using valdario;
using Xunit;

namespace valdario.Tests
{
    [Collection("Lib")]
    public class SubscriptionTests
    {
        /// <summary>A subscription that records its events as text.</summary>
        static Subscription recorder(Connection c, List<string> events, List<Subscription.NotifyEventArgs> notes)
        {
            Subscription s = new Subscription(c);
            s.openEvent += (o, e) => events.Add("open " + e.result);
            // Entities of class 1001, Order, are named by Instrument, all others by Name.
            s.notifyEvent += (o, e) => { events.Add("notify " + e.entity.getFieldString(e.entity.entityClass.classId == 1001 ? "Instrument" : "Name")); notes.Add(e); };
            s.idleEvent += (o, e) => events.Add("idle");
            s.closeEvent += (o, e) => events.Add("close " + e.result);
            return s;
        }

        [Fact]
        public void snapshotIdleThenLiveEntities()
        {
            Connection c = LibFixture.connect();
            LibFixture.send(c, LibFixture.entity("Tick", "T1", 1), 1, EntityAction.add);
            LibFixture.send(c, LibFixture.entity("Tick", "T2", 2), 1, EntityAction.add);
            List<string> events = new List<string>();
            List<Subscription.NotifyEventArgs> notes = new List<Subscription.NotifyEventArgs>();
            Subscription s = recorder(c, events, notes);
            s.open("Tick");
            // Stored ticks arrive first and idle ends the snapshot; whatever comes after stems
            // from new transactions.
            LibFixture.pump(() => events.Contains("idle"));
            LibFixture.send(c, LibFixture.entity("Tick", "T3", 3), 1, EntityAction.add);
            LibFixture.pump(() => events.Count == 5);
            Assert.Equal(new[] { "open OK", "notify T1", "notify T2", "idle", "notify T3" }, events);
            Assert.Equal(3, notes[2].entity.getFieldLong("Value"));
            // refreshEntity sends the stored entity again for that key: the probe has Value 0, but
            // the notification carries the stored 1.
            s.refreshEntity(LibFixture.entity("Tick", "T1", 0), 1);
            LibFixture.pump(() => events.Count == 6);
            Assert.Equal(1, notes[3].entity.getFieldLong("Value"));
            // Close completes through closeEvent and returns the subscription to init.
            s.Close();
            LibFixture.pump(() => events.Count == 7);
            Assert.Equal("close OK", events[6]);
            Assert.Equal(Status.init, s.status);
            c.Dispose();
        }

        [Fact]
        public void keysFiltersMasksSelectEntities()
        {
            Connection c = LibFixture.connect();
            Entity wanted = LibFixture.entity("Order", "SUBKEY", 1);
            wanted.setFieldDouble("Quantity", 4);
            LibFixture.send(c, wanted, 1, EntityAction.add);
            LibFixture.send(c, LibFixture.entity("Order", "SUBOTHER", 2), 1, EntityAction.add);

            List<string> byKey = new List<string>();
            KeyValue kv = new KeyValue();
            // One segment of key 2 is taken from wanted, and the keyed subscription below opens
            // with the same key ID.
            kv.set(wanted, 2, 1);
            Subscription keyed = recorder(c, byKey, new List<Subscription.NotifyEventArgs>());
            // QueryType.set with key 2 and this key value limits the flow to the matching entity;
            // without a key value the same call throws invalidArgument.
            keyed.open(1001, SubscribeFlow.all, 0, null, QueryType.@set, 2, kv, null, null);

            Filter f = new Filter(c);
            f.open("Order", 0, "Instrument=SUBOTHER&Side=BUY");
            // The filter is opened and pumped to running before the subscription is given it.
            LibFixture.pump(() => f.status == Status.running);
            List<string> filtered = new List<string>();
            List<Subscription.NotifyEventArgs> masked = new List<Subscription.NotifyEventArgs>();
            Mask m = new Mask("Order");
            m.addSegment("Instrument");
            Subscription s = recorder(c, filtered, masked);
            // Only SUBOTHER passes the filter, because Side is left zero, which is BUY; the mask
            // keeps only Instrument, so OrderID comes back 0 and isMasked is set.
            s.open(1001, SubscribeFlow.all, 0, null, QueryType.all, 1, null, f, m);
            LibFixture.pump(() => byKey.Contains("idle") && filtered.Contains("idle"));
            Assert.Equal(new[] { "open OK", "notify SUBKEY", "idle" }, byKey);
            Assert.Equal(new[] { "open OK", "notify SUBOTHER", "idle" }, filtered);
            Assert.True(masked[0].isMasked);
            Assert.Equal(0, masked[0].entity.getFieldLong("OrderID"));

            // A new SUBKEY order after idle reaches the keyed subscription as a live notify but
            // not the filtered one, which stays at three events.
            LibFixture.send(c, LibFixture.entity("Order", "SUBKEY", 3), 1, EntityAction.add);
            LibFixture.pump(() => byKey.Count == 4);
            Assert.Equal(3, filtered.Count);
            LibFixture.throws(Error.invalidArgument, () => new Subscription(c).open(1001, SubscribeFlow.all, 0, null, QueryType.@set, 2, null, null, null));
            // The class name is checked when open is called and throws invalidClassID instead of
            // raising an event.
            LibFixture.throws(Error.invalidClassID, () => new Subscription(c).open("Price"));
            c.Dispose();
        }

        [Fact]
        public void pastSubscriptionDisposesAfterIdle()
        {
            Connection c = LibFixture.connect();
            List<string> events = new List<string>();
            Subscription s = recorder(c, events, new List<Subscription.NotifyEventArgs>());
            // With QueryType.past the subscription moves to disposed by itself once idle has been
            // raised, and idle is its last event.
            s.open(1002, SubscribeFlow.all, 0, null, QueryType.past, 1, null, null, null);
            LibFixture.pump(() => s.status == Status.disposed);
            Assert.Equal("idle", events.Last());
            c.Dispose();
        }
    }
}
