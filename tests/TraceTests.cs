/*
 * Checks that trace output lands in two log files in the working directory: application lines in
 * solrivik.log, filtered by level, and the library's own error reports in dnet.log.
 */
using valdario;
using Xunit;

namespace valdario.Tests
{
    [Collection("Lib")]
    public class TraceTests
    {
        [Fact]
        public void traceLinesGoToTheirLogs()
        {
            // A fresh GUID marks this run's lines, so log content from earlier runs doesn't match.
            string mark = Guid.NewGuid().ToString("N");
            Lib.lib.setTraceMode(true, TraceLevel.normal, TraceOptions.valdario | TraceOptions.application, true, 0, 0);
            Lib.lib.trace(TraceLevel.warning, "appl " + mark + "\nsecond line");
            // full is finer than the normal level just set, so this line isn't written and only
            // one marked line is found.
            Lib.lib.trace(TraceLevel.full, "below the level " + mark);
            Assert.Throws<TorsaRiaException>(() => new Entity("Missing" + mark));
            // The embedded newline splits the message, so its second line has no mark and is
            // looked for in the whole file instead.
            string[] appl = File.ReadAllLines("solrivik.log").Where(l => l.Contains(mark)).ToArray();
            Assert.Single(appl);
            Assert.Contains("warning", appl[0]);
            Assert.Contains("second line", File.ReadAllText("solrivik.log"));
            Assert.Contains("Generating Error noSuchEntityClass: class Missing" + mark, File.ReadAllText("dnet.log"));
        }
    }
}
