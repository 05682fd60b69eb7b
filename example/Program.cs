// The library's start: publishes one Instrument for each name and price given, through a
// Transaction, and prints them back from a Subscription and a Query.
//   dotnet run --project example -- <name> <price> [<name> <price>...]
using System.Globalization;
using valdario;

namespace example
{
    public static class Program
    {
        static readonly SemaphoreSlim signal = new SemaphoreSlim(0);

        /// <summary>Waits for count events that release the signal.</summary>
        static void wait(int count, string what)
        {
            for (int i = 0; i < count; i++)
                if (!signal.Wait(TimeSpan.FromSeconds(10)))
                    throw new TimeoutException("no " + what);
        }

        public static int Main(string[] args)
        {
            List<(string name, double price)> instruments = new List<(string, double)>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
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

            Lib.lib.setTraceMode(true, TraceLevel.normal, TraceOptions.valdario | TraceOptions.application, true, 0, 0);
            Lib.lib.open(ThreadingMode.multipleThreads);
            Lib.lib.loadEntityClasses(AppContext.BaseDirectory, "sample.dict");
            // the internal thread would stop if it found no connection before ours is opened
            Lib.lib.stopIfNoConnections = false;
            Lib.lib.start();
            Console.WriteLine(Lib.lib.version);

            Connection connection = new Connection();
            connection.openEvent += (o, e) =>
            {
                Console.WriteLine("connection open: " + e.result + ", user " + e.userName + ", client " + e.clientID + ", market revision " + e.marketRevision);
                signal.Release();
            };
            connection.open("127.0.0.1", 4000, 1, "example", "example", UserType.trader, null);
            wait(1, "openEvent");
            if (connection.status != Status.running) return 1;

            Subscription subscription = new Subscription(connection);
            subscription.openEvent += (o, e) => Console.WriteLine("subscription open: " + e.result);
            subscription.notifyEvent += (o, e) =>
            {
                Console.WriteLine("notified " + e.entityAction + ":" + Environment.NewLine + e.entity.ToString(true, 0));
                signal.Release();
            };
            subscription.idleEvent += (o, e) => { Console.WriteLine("subscription idle"); signal.Release(); };
            subscription.closeEvent += (o, e) => { Console.WriteLine("subscription closed: " + e.result); signal.Release(); };
            subscription.open("Instrument");
            wait(1, "idleEvent");

            int added = 0;
            foreach ((string name, double price) in instruments)
            {
                Entity entity = new Entity("Instrument");
                entity.setFieldString("Name", name);
                entity.setFieldDouble("Price", price);
                Transaction transaction = new Transaction(connection);
                transaction.sendEvent += (o, e) =>
                {
                    Console.WriteLine("sent " + name + ": " + e.transactionStatus);
                    if (e.transactionStatus == TransactionStatus.OK) added++;
                    signal.Release();
                };
                transaction.send(entity, 1, EntityAction.add, true, null);
                wait(1, "sendEvent");
            }
            wait(added, "notifyEvent");

            Query query = new Query(connection);
            uint rows = 0;
            query.openEvent += (o, e) => { Console.WriteLine("query open: " + e.result + ", " + e.rowNumber + " rows"); rows = e.rowNumber; signal.Release(); };
            query.notifyEvent += (o, e) =>
            {
                Console.WriteLine("row " + e.rowNumber + ":" + Environment.NewLine + e.entity.ToString(true, 0));
                if (e.eoq) signal.Release();
            };
            query.closeEvent += (o, e) => { Console.WriteLine("query closed: " + e.result); signal.Release(); };
            query.open(EntityClass.getEntityClass("Instrument").classId);
            wait(1, "query openEvent");
            if (rows > 0 && query.queryRowsAllowed)
            {
                query.queryRows(1, rows);
                wait(1, "query rows");
            }

            query.Close();
            subscription.Close();
            wait(2, "closeEvent");
            connection.closeEvent += (o, e) => Console.WriteLine("connection closed");
            connection.Close();
            Lib.lib.Dispose();
            return 0;
        }
    }
}
