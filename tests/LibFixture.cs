/*
 * Shared setup for the library tests: xUnit creates one LibFixture for the "Lib" collection, which
 * opens the process-wide library, loads the test dictionary and starts it. Its helpers connect,
 * send and wait for the result, build test entities, pump callbacks until a condition holds and
 * check the error inside a thrown TorsaRiaException. Parallel test runs are switched off for the
 * assembly, since every test drives the same Lib.lib.
 */
using valdario;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace valdario.Tests
{
    /// <summary>Opens the process-wide Lib once, with the test dictionary, in singleThreadSafe mode.</summary>
    public class LibFixture
    {
        public LibFixture()
        {
            // The classes are loaded between open and start, since loading after start throws
            // invalidStatus.
            Lib.lib.open(ThreadingMode.singleThreadSafe);
            Lib.lib.loadEntityClasses(AppContext.BaseDirectory, "test.dict");
            Lib.lib.start();
        }

        /// <summary>Pumps the library's callbacks until done() holds.</summary>
        public static void pump(Func<bool> done)
        {
            // Runs at most 100 rounds, stepping once per round and sleeping 10 ms while not yet
            // done, so roughly one second before the assertion fails.
            for (int i = 0; i < 100 && !done(); i++)
            {
                Lib.lib.step();
                if (!done()) Thread.Sleep(10);
            }
            // Fails the calling test if done() never held.
            Assert.True(done());
        }

        /// <summary>An open connection.</summary>
        public static Connection connect(uint clientID = 7)
        {
            Connection c = new Connection();
            Connection.OpenEventArgs oe = null;
            c.openEvent += (s, e) => oe = e;
            // Opens with the fixed address, port and credentials the tests use, under the given
            // client ID.
            c.open("127.0.0.1", 4000, clientID, "alice", "secret", UserType.trader, null);
            pump(() => oe != null);
            Assert.Equal(Error.OK, oe.result);
            return c;
        }

        /// <summary>Sends entity with action on c and returns the send result.</summary>
        public static Transaction.SendEventArgs send(Connection c, Entity entity, uint keyID, EntityAction action, Mask mask = null)
        {
            // Each send gets its own Transaction; the helper waits for sendEvent and returns its
            // arguments, so callers see the stored result.
            Transaction t = new Transaction(c);
            Transaction.SendEventArgs se = null;
            t.sendEvent += (s, e) => se = e;
            t.send(entity, keyID, action, true, mask);
            pump(() => se != null);
            return se;
        }

        public static Entity entity(string className, string name, long value)
        {
            Entity e = new Entity(className);
            // Orders take the name in Instrument and the value in OrderID, Quotes in Name and
            // Price, and every other class in Name and Value.
            e.setFieldString(className == "Order" ? "Instrument" : "Name", name);
            if (className == "Quote") e.setFieldDouble("Price", value); else e.setFieldLong(className == "Order" ? "OrderID" : "Value", value);
            return e;
        }

        public static TorsaRiaException throws(Error error, Action action)
        {
            // The exception is returned so callers can inspect more than its error code.
            TorsaRiaException e = Assert.Throws<TorsaRiaException>(action);
            Assert.Equal(error, e.error);
            return e;
        }
    }

    [CollectionDefinition("Lib")]
    public class LibCollection : ICollectionFixture<LibFixture> { }
}
