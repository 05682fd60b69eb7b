// The library's start: publishes one Instrument for each name and price given, through a
// Transaction, and prints them back from a Subscription and a Query.
//   dotnet run --project example -- <name> <price> [<name> <price>...]
using System.Globalization;
using valdario;

namespace example
{
    public static class Program
    {
        /// <summary>Waits for count events that release signal.</summary>
        static void wait(SemaphoreSlim signal, int count, string what)
        {
            // Each of the count waits gets its own ten-second limit, so count 3 can take up to
            // thirty seconds, and count 0 returns at once.
            for (int i = 0; i < count; i++)
                if (!signal.Wait(TimeSpan.FromSeconds(10)))
                    throw new TimeoutException("no " + what);
        }

        public static int Main(string[] args)
        {
            List<(string name, double price)> instruments = new List<(string, double)>();
            // Arguments are read in pairs, and i + 1 < args.Length stops before a trailing name
            // with no price. For "A 1.5 B", A is parsed, B is skipped, and the odd length then
            // gives the usage message.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                // Invariant culture makes "1.5" parse the same under any locale. A bad price
                // returns 1 before Lib is touched.
                if (!double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double price))
                {
                    Console.Error.WriteLine("price '" + args[i + 1] + "' of " + args[i] + " is not a number");
                    return 1;
                }
                instruments.Add((args[i], price));
            }
            if (instruments.Count == 0 || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: example <name> <price> [<name> <price>...]");
                return 1;
            }

            Lib.lib.open(ThreadingMode.multipleThreads);
            // after open: open would take tracing that is already on as a wish for the in/out tracing too,
            // whose lock on Lib, taken inside an object's lock, can deadlock with the callbacks' thread
            Lib.lib.setTraceMode(true, TraceLevel.normal, TraceOptions.valdario | TraceOptions.application, true, 0, 0);
            Lib.lib.loadEntityClasses(AppContext.BaseDirectory, "sample.dict");
            // the internal thread would stop if it found no connection before ours is opened
            Lib.lib.stopIfNoConnections = false;
            Lib.lib.start();
            Console.WriteLine(Lib.lib.version);

            // Every semaphore starts at zero. Event handlers release them and Main waits on them.
            // opened serves both the connection and the query, and closed counts two closes.
            SemaphoreSlim opened = new SemaphoreSlim(0), idle = new SemaphoreSlim(0), sent = new SemaphoreSlim(0),
                notified = new SemaphoreSlim(0), rowsDone = new SemaphoreSlim(0), closed = new SemaphoreSlim(0);
            Connection connection = new Connection();
            connection.openEvent += (o, e) =>
            {
                Console.WriteLine("connection open: " + e.result + ", user " + e.userName + ", client " + e.clientID + ", market revision " + e.marketRevision);
                opened.Release();
            };
            connection.open("127.0.0.1", 4000, 1, "example", "example", UserType.trader, null);
            wait(opened, 1, "openEvent");
            // openEvent can arrive with a failed result, so status is checked before going on, and
            // Lib is disposed before returning 1.
            if (connection.status != Status.running)
            {
                Lib.lib.Dispose();
                return 1;
            }

            Subscription subscription = new Subscription(connection);
            subscription.openEvent += (o, e) => Console.WriteLine("subscription open: " + e.result);
            subscription.notifyEvent += (o, e) =>
            {
                Console.WriteLine("notified " + e.entityAction + ":" + Environment.NewLine + e.entity.ToString(true, 0));
                notified.Release();
            };
            subscription.idleEvent += (o, e) => { Console.WriteLine("subscription idle"); idle.Release(); };
            subscription.closeEvent += (o, e) => { Console.WriteLine("subscription closed: " + e.result); closed.Release(); };
            subscription.open("Instrument");
            // The adds are sent only after the subscription reports idle. The later wait then
            // counts one notifyEvent for each accepted add.
            wait(idle, 1, "idleEvent");

            int added = 0;
            foreach ((string name, double price) in instruments)
            {
                Entity entity = new Entity("Instrument");
                entity.setFieldString("Name", name);
                entity.setFieldDouble("Price", price);
                Transaction transaction = new Transaction(connection);
                // Each loop pass captures its own name. added is changed on the callback thread,
                // but Main reads it only after the sent waits.
                transaction.sendEvent += (o, e) =>
                {
                    Console.WriteLine("sent " + name + ": " + e.transactionStatus);
                    if (e.transactionStatus == TransactionStatus.OK) added++;
                    sent.Release();
                };
                // Each send is awaited before the next entity is built, so the transactions go out
                // one at a time.
                transaction.send(entity, 1, EntityAction.add, true, null);
                wait(sent, 1, "sendEvent");
            }
            // added counts only OK sends, so with none accepted this waits for nothing.
            wait(notified, added, "notifyEvent");

            Query query = new Query(connection);
            uint rows = 0;
            // rows is written before opened is released, so Main sees the count after its wait.
            query.openEvent += (o, e) => { Console.WriteLine("query open: " + e.result + ", " + e.rowNumber + " rows"); rows = e.rowNumber; opened.Release(); };
            query.notifyEvent += (o, e) =>
            {
                Console.WriteLine("row " + e.rowNumber + ":" + Environment.NewLine + e.entity.ToString(true, 0));
                if (e.eoq) rowsDone.Release();
            };
            query.closeEvent += (o, e) => { Console.WriteLine("query closed: " + e.result); closed.Release(); };
            query.open(EntityClass.getEntityClass("Instrument").classId);
            wait(opened, 1, "query openEvent");
            // Rows are fetched only when the query both reported rows and allows fetching. With 3
            // rows, queryRows(1, 3) asks for rows 1 to 3, and the row marked eoq releases
            // rowsDone.
            if (rows > 0 && query.queryRowsAllowed)
            {
                query.queryRows(1, rows);
                wait(rowsDone, 1, "query rows");
            }

            // Both closes release closed, so the wait below needs the query's and the
            // subscription's closeEvent.
            query.Close();
            subscription.Close();
            wait(closed, 2, "closeEvent");
            // This handler is added only now and is not waited for. Lib is disposed right after
            // Close.
            connection.closeEvent += (o, e) => Console.WriteLine("connection closed");
            connection.Close();
            Lib.lib.Dispose();
            return 0;
        }
    }
}
