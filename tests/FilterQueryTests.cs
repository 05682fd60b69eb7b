/*
 * Tests Filter and Query on open connections. A filter reports its open, set and close results
 * through events, and a bad expression comes back as syntaxError rather than as an exception. A
 * query opens with a row count, delivers rows through notifyEvent after queryRows, and can be
 * narrowed to the rows matching a given entity.
 */
using valdario;
using Xunit;

namespace valdario.Tests
{
    [Collection("Lib")]
    public class FilterQueryTests
    {
        [Fact]
        public void filterOpenSetClose()
        {
            Connection c = LibFixture.connect();
            // Both filters are opened before any pumping, so both open results arrive within the
            // one pump.
            Filter f = new Filter(c), bad = new Filter(c);
            List<string> events = new List<string>();
            f.openEvent += (o, e) => events.Add("open " + e.result);
            f.setEvent += (o, e) => events.Add("set " + e.result);
            f.closeEvent += (o, e) => events.Add("close " + e.result);
            bad.openEvent += (o, e) => events.Add("bad " + e.result);
            f.open(1001, 0, "Side=SELL");
            // This expression is answered with syntaxError, and the refused filter stays in init.
            bad.open(1001, 0, "Quantity=1");
            LibFixture.pump(() => events.Count == 2);
            f.set("Instrument=X&OrderID=-1");
            // A field name with no value is a syntax error, yet the filter stays open and later
            // closes with OK.
            f.set("Instrument");
            LibFixture.pump(() => events.Count == 4);
            f.Close();
            LibFixture.pump(() => events.Count == 5);
            // Events arrive in the order of the calls that caused them.
            Assert.Equal(new[] { "open OK", "bad syntaxError", "set OK", "set syntaxError", "close OK" }, events);
            Assert.Equal(Status.init, bad.status);
            c.Dispose();
        }

        [Fact]
        public void queryCountsAndDeliversRows()
        {
            Connection c = LibFixture.connect();
            foreach (string name in new[] { "Q1", "Q2", "Q3" })
                LibFixture.send(c, LibFixture.entity("Quote", name, 10), 1, EntityAction.add);
            Query q = new Query(c);
            Query.OpenEventArgs oe = null;
            List<Query.RowsEventArgs> rows = new List<Query.RowsEventArgs>();
            List<Query.NotifyEventArgs> notes = new List<Query.NotifyEventArgs>();
            q.openEvent += (o, e) => oe = e;
            q.rowsEvent += (o, e) => rows.Add(e);
            q.notifyEvent += (o, e) => notes.Add(e);
            q.open(1003);
            LibFixture.pump(() => oe != null);
            Assert.Equal(QueryOpen.OK, oe.result);
            // rowNumber is the number of matching rows, here the three quotes.
            Assert.Equal(3u, oe.rowNumber);
            Assert.True(q.queryRowsAllowed);
            // queryRows(2, 5) on three rows yields just rows 2 and 3, and only the last one
            // carries eoq.
            q.queryRows(2, 5);
            LibFixture.pump(() => notes.Count == 2);
            Assert.Equal(QueryRows.OK, rows[0].result);
            Assert.Equal(new[] { 2u, 3u }, notes.Select(n => n.rowNumber));
            Assert.Equal(new[] { false, true }, notes.Select(n => n.eoq));
            Assert.Equal(10, notes[0].entity.getFieldDouble("Price"));
            // Row 0 gives wrongFirstRow, and the rows above are numbered from 1.
            q.queryRows(0, 1);
            LibFixture.pump(() => rows.Count == 2);
            Assert.Equal(QueryRows.wrongFirstRow, rows[1].result);
            q.Close();

            Query ranged = new Query(c);
            oe = null;
            ranged.openEvent += (o, e) => oe = e;
            // An entity as the second argument narrows the query to the row matching it, here Q2,
            // so the count is 1.
            ranged.open(1003, LibFixture.entity("Quote", "Q2", 0));
            LibFixture.pump(() => oe != null);
            Assert.Equal(1u, oe.rowNumber);
            Query wrong = new Query(c);
            oe = null;
            wrong.openEvent += (o, e) => oe = e;
            // An Order entity on a Quote query gives badParameters in openEvent.
            wrong.open(1003, LibFixture.entity("Order", "Q2", 0));
            LibFixture.pump(() => oe != null);
            Assert.Equal(QueryOpen.badParameters, oe.result);
            c.Dispose();
        }
    }
}
