/*
 * Tests Transaction sends and status queries. An add echoes the stored entity with a time stamp, a
 * repeated add and a kill after a delete are refused, and a masked rwt changes only the masked
 * field. A sent transaction's status can be queried by its ID, an unknown ID is answered with
 * invalidTID, and a monitoring connection sees what another client commits.
 */
using valdario;
using Xunit;

namespace valdario.Tests
{
    [Collection("Lib")]
    public class TransactionTests
    {
        [Fact]
        public void addReturnsTheStoredEntity()
        {
            Connection c = LibFixture.connect();
            Entity e = LibFixture.entity("Order", "ADD", 1);
            Transaction.SendEventArgs se = LibFixture.send(c, e, 1, EntityAction.add);
            Assert.Equal(TransactionStatus.OK, se.transactionStatus);
            Assert.Equal(1001u, se.classID);
            // The returned entity matches the sent bytes exactly.
            Assert.Equal(e.bytes, se.entity.bytes);
            Assert.True(se.timeStamp.seconds > 0);
            c.Dispose();
        }

        [Fact]
        public void storeRulesAndStatusQueries()
        {
            Connection c = LibFixture.connect();
            Entity e = LibFixture.entity("Order", "RULES", 1);
            e.setFieldDouble("Quantity", 5);
            LibFixture.send(c, e, 1, EntityAction.add);
            // Adding the same key a second time is refused with NO and a non-zero reason code.
            Transaction.SendEventArgs again = LibFixture.send(c, e, 1, EntityAction.add);
            Assert.Equal(TransactionStatus.NO, again.transactionStatus);
            Assert.NotEqual(0, again.marketReasonCode);

            Mask m = new Mask("Order");
            m.addSegment("Quantity");
            // The copy constructor gives an entity of its own, so the changes below leave e as it
            // was.
            Entity change = new Entity(e);
            change.setFieldDouble("Quantity", 9);
            change.setFieldString("Side", "SELL");
            // With the mask only Quantity is written: the stored Side stays BUY though the sent
            // copy says SELL, and the result's time stamp is later than the refused add's.
            Transaction.SendEventArgs rwt = LibFixture.send(c, change, 1, EntityAction.rwt, m);
            Assert.Equal(9, rwt.entity.getFieldDouble("Quantity"));
            Assert.Equal("BUY", rwt.entity.getFieldString("Side"));
            Assert.True(rwt.timeStamp.CompareTo(again.timeStamp) > 0);

            Transaction t = new Transaction(c);
            Transaction.QueryEventArgs qe = null;
            t.queryEvent += (s, a) => qe = a;
            // With no sendEvent handler the test waits until transactionID is set, then asks
            // queryStatus for the outcome.
            t.send(e, 1, EntityAction.del, false, null);
            LibFixture.pump(() => t.transactionID != null);
            t.queryStatus(true);
            LibFixture.pump(() => qe != null);
            Assert.Equal(TransactionStatus.OK, qe.transactionStatus);
            Assert.Equal(EntityAction.del, qe.entityAction);
            // The status of a delete carries no entity.
            Assert.Null(qe.entity);
            // Once the entity is deleted, kil on the same key is refused.
            Assert.Equal(TransactionStatus.NO, LibFixture.send(c, e, 1, EntityAction.kil).transactionStatus);

            Assert.Contains(",clientID=7,timeStamp=(", t.ToString());
            // ToString lists the four parts of the ID in the order they are passed to
            // TransactionID; this ID was never issued, so its status query gives invalidTID.
            Transaction unknown = new Transaction(c, new TransactionID(1, 99, 7, new TimeStamp(1, 1)));
            Assert.Equal("Transaction[businessServiceID=1,clientServiceID=99,clientID=7,timeStamp=(1,1)]", unknown.ToString());
            qe = null;
            unknown.queryEvent += (s, a) => qe = a;
            unknown.queryStatus(false);
            LibFixture.pump(() => qe != null);
            Assert.Equal(TransactionStatus.invalidTID, qe.transactionStatus);
            // Key ID 9 makes send throw invalidArgument at once.
            LibFixture.throws(Error.invalidArgument, () => new Transaction(c).send(e, 9, EntityAction.add, false, null));
            c.Dispose();
        }

        [Fact]
        public void monitoringSeesOtherConnectionsTransactions()
        {
            Connection watcher = LibFixture.connect(1), trader = LibFixture.connect(2);
            Connection.MonitorEventArgs me = null;
            watcher.monitorEvent += (s, a) => me = a;
            // Only watcher monitors; a transaction sent on trader reaches it carrying trader's
            // client ID 2.
            watcher.monitorNamTransactions();
            Transaction t = new Transaction(trader);
            t.send(LibFixture.entity("Order", "MONITOR", 1), 1);
            LibFixture.pump(() => me != null);
            Assert.Equal(t.transactionID, me.transactionID);
            Assert.Equal(2u, me.transactionID.clientID);
            // The monitor reports the same ID that the sender holds, in the committed state.
            Assert.Equal(TransactionNamStatus.committed, me.status);
            watcher.Dispose();
            trader.Dispose();
        }
    }
}
