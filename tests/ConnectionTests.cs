/*
 * Exercises Connection against the process-wide library that LibFixture opens: a full open, close
 * and reopen cycle with its events, the ways an open is refused either through openEvent or by an
 * immediate exception, and how Lib.Select and Lib.step treat a connection that is still opening.
 * Results arrive through events, so each test pumps the library until its handler has stored the
 * arguments.
 */
using System.Collections;
using System.IO.Pipes;
using valdario;
using Xunit;

namespace valdario.Tests
{
    /// <summary>
    /// The "Lib" collection makes xUnit hand every class in it the same single LibFixture.
    /// </summary>
    [Collection("Lib")]
    public class ConnectionTests
    {
        [Fact]
        public void openCloseAndOpenAgain()
        {
            ConnectionContext ctx = new ConnectionContext();
            ctx.setAttribute(ContextAttribute.connectionTimeout, "30");
            Connection c = new Connection();
            Connection.OpenEventArgs oe = null;
            bool closed = false;
            c.openEvent += (s, e) => oe = e;
            c.closeEvent += (s, e) => closed = true;
            // The open result comes back asynchronously through openEvent, so the test pumps until
            // the handler has stored its arguments.
            c.open("127.0.0.1", 4000, 42, "alice", "secret", UserType.trader, ctx);
            LibFixture.pump(() => oe != null);
            Assert.Equal(Error.OK, oe.result);
            Assert.Equal("alice", oe.userName);
            Assert.Equal(42u, oe.clientID);
            Assert.Equal(new Revision(3, 0, 0), oe.marketRevision);
            // systemDate is the server's date packed as a yyyyMMdd decimal number and is compared
            // with the local date in that same form.
            Assert.Equal(uint.Parse(DateTime.Now.ToString("yyyyMMdd")), oe.systemDate);
            Assert.Equal(Status.running, c.status);
            // Close raises closeEvent before it returns and puts the connection back to init,
            // which lets the same object be opened again below.
            c.Close();
            Assert.True(closed);
            Assert.Equal(Status.init, c.status);
            oe = null;
            // A null context is accepted in place of a ConnectionContext.
            c.open("127.0.0.1", 4000, 42, "alice", "secret", UserType.trader, null);
            LibFixture.pump(() => oe != null);
            Assert.Equal(Error.OK, oe.result);
            c.Dispose();
        }

        [Fact]
        public void refusedOpensAndBadSettings()
        {
            Connection c = new Connection();
            Connection.OpenEventArgs oe = null;
            c.openEvent += (s, e) => oe = e;
            // An empty user name doesn't make open throw; it comes back as invalidUserName through
            // openEvent, and the status stays at init.
            c.open("127.0.0.1", 4000, 1, "", "secret", UserType.trader, null);
            LibFixture.pump(() => oe != null);
            Assert.Equal(Error.invalidUserName, oe.result);
            Assert.Equal(Status.init, c.status);
            // Port 0 and an address with only three parts, by contrast, throw at once from open.
            LibFixture.throws(Error.invalidIPPort, () => c.open("127.0.0.1", 0, 1, "alice", "secret", UserType.trader, null));
            LibFixture.throws(Error.invalidIPAddress, () => c.open("127.0.0", 4000, 1, "alice", "secret", UserType.trader, null));
            // Monitoring on a connection that is still in init throws invalidStatus.
            LibFixture.throws(Error.invalidStatus, () => c.monitorNamTransactions());
            ConnectionContext ctx = new ConnectionContext();
            // Context attributes are checked when they are set: a non-numeric port and an
            // undefined attribute value each throw.
            LibFixture.throws(Error.invalidArgument, () => ctx.setAttribute(ContextAttribute.alternativePort1, "http"));
            LibFixture.throws(Error.invalidConfigurationKey, () => ctx.setAttribute((ContextAttribute)99, "1"));
        }

        [Fact]
        public void selectGivesBackTheCallersReadyDescriptorsOnly()
        {
            using AnonymousPipeServerStream mine = new AnonymousPipeServerStream(PipeDirection.Out);
            using AnonymousPipeClientStream reader = new AnonymousPipeClientStream(PipeDirection.In, mine.ClientSafePipeHandle);
            // The descriptor number of the pipe end the test owns, in the form the library's
            // Select takes.
            uint myFd = (uint)mine.ClientSafePipeHandle.DangerousGetHandle().ToInt32();
            Connection c = new Connection();
            c.open("127.0.0.1", 4000, 1, "alice", "secret", UserType.trader, null);
            mine.WriteByte(1);
            ArrayList input = new ArrayList { myFd };
            // With a zero timeout Select keeps only the ready descriptors in the list; the byte
            // written above makes the pipe readable, so it stays, and the connection is still
            // opening because Select doesn't step it.
            Lib.lib.Select(input, null, null, 0);
            Assert.Equal(new ArrayList { myFd }, input);
            Assert.Equal(Status.opening, c.status);
            // Only step moves the connection from opening to running.
            Lib.lib.step();
            Assert.Equal(Status.running, c.status);
            // Once the byte is read, the pipe is no longer ready, so Select empties the list.
            reader.ReadByte();
            input = new ArrayList { myFd };
            Lib.lib.Select(input, null, null, 0);
            Assert.Empty(input);
            c.Dispose();
        }
    }
}
