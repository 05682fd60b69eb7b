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
            Lib.lib.open(ThreadingMode.singleThreadSafe);
            Lib.lib.loadEntityClasses(AppContext.BaseDirectory, "test.dict");
            Lib.lib.start();
        }

        /// <summary>Pumps the library's callbacks until done() holds.</summary>
        public static void pump(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
            {
                Lib.lib.step();
                if (!done()) Thread.Sleep(10);
            }
            Assert.True(done());
        }

        public static TorsaRiaException throws(Error error, Action action)
        {
            TorsaRiaException e = Assert.Throws<TorsaRiaException>(action);
            Assert.Equal(error, e.error);
            return e;
        }
    }

    [CollectionDefinition("Lib")]
    public class LibCollection : ICollectionFixture<LibFixture> { }
}
