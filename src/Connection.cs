using System;
using System.Collections;
using System.Threading;

namespace valdario
{
    /// <summary>TorsaRia Connection</summary>
    /// <remarks>This is the main API class. Each connection offers the API primitives to TorsaRia.</remarks>
    public class Connection : Disposable
    {
# region API CLASS MEMBERS
	/// <summary>
	/// Zero while no conversation is open. Set from the value FT.OpenConversationExt returns and
	/// replaced by the id passed to the open-result callback.
	/// </summary>
	internal int conversationID;

	/// <summary>Is this connection being "destroyed" by a call to Dispose?</summary>
	internal bool destroying;
# endregion API CLASS MEMBERS

#region AT LEAST ONE CONNECTION?
	/// <summary>
	/// Set once any open succeeds and never reset here. It is volatile because it is written from
	/// API calls and from native callbacks.
	/// </summary>
	internal static volatile bool atLeastOne = false;
#endregion AT LEAST ONE CONNECTION?

#region PRIVATE API CLASS MEMBERS

	/// <summary>To be passed to FT OpenConversation Subroutine.</summary>
	private readonly FT.FTOpenConversResProc ocrp;

	/// <summary>To be passed as optional parameter to FT OpenConversation Subroutine.</summary>
	private readonly FT.FTNotifyBrokenProc nbp;

	/// <summary>To be passed to StartTransactionMonitoring.</summary>
	private readonly FT.FTTransactionMonitorProc tmp;

	/// <summary>Request ID, static</summary>
	internal static uint reqID = 0;
	
	/// <summary>Request ID</summary>
	private static uint ReqID
	{
	    // Interlocked.Increment returns the incremented value, so subtracting 1 hands each caller
	    // the value before its own increment. Concurrent callers get distinct numbers starting at
	    // 0, and the sequence wraps after uint.MaxValue.
	    get { return Interlocked.Increment(ref reqID) - 1; }
	}
#endregion PRIVATE API CLASS MEMBERS

# region API CLASS CONSTRUCTION
	/// <summary>Constructor</summary>
	public Connection() : base("Connection", Lib.lib)
	{
	    apiTrace(true);
	    try
	    {
		// These delegates are handed to native code. Holding them in fields keeps them reachable
		// for the lifetime of this connection.
		ocrp = new FT.FTOpenConversResProc(myFTOpenConversResProc);
		nbp = new FT.FTNotifyBrokenProc(myFTNotifyBrokenProc);
		tmp = new FT.FTTransactionMonitorProc(myFTTransactionMonitorProc);
                conversationID = 0;
                destroying = false;
                // Each event starts with the internal handler that calls the virtual on* method.
                // The field is therefore never null when the callbacks invoke it without a check,
                // and the on* override runs before any handler added later.
                openHandlers = new OpenEventHandler(myOnOpen);
                monitorHandlers = new MonitorEventHandler(myOnMonitor);
                brokenHandlers = new BrokenEventHandler(myOnBroken);
                closeHandlers = new CloseEventHandler(myOnClose);
	    }
	    finally
	    {
		apiTrace(false);
	    }
	}
# endregion API CLASS CONSTRUCTION

# region API CLASS METHODS

        /// <summary>Opens the connection.</summary>
        /// <param name="ipAddress">IP address of the server.</param>
        /// <param name="ipPort">IP port of the server.</param>
        /// <param name="clientID">Client ID.</param>
        /// <param name="userName">User name for logging onto the marketplace.</param>
        /// <param name="userPassword">User password for logging onto the marketplace.</param>
        /// <param name="userType">Type of user.</param>
        /// <param name="connectionContext">Connection context if one was created, or null.</param>
        /// <param name="applRevision">Application revision.</param>
        /// <param name="applSignature">Application signature.</param>
        /// <param name="service">Service</param>
        /// <remarks>The connection must be in <c>init</c> status, and the connection context, if any, in <c>running</c> status.
	/// The result of the request is notified through the <c>openEvent</c>.</remarks>
	public virtual void open(string ipAddress, ushort ipPort, uint clientID, string userName, string userPassword, UserType userType, ConnectionContext connectionContext, Revision applRevision, uint applSignature, string service)
	{
	    lock (SyncStatus)
	    {
		internalName = "ipAddress="+ipAddress+",ipPort="+ipPort;
		checkStatus(Status.init);
		if (connectionContext != null) connectionContext.checkStatus(Status.running);
		st = Status.opening;
		// Set to opening before the native call because the result callback delivers a result only
		// while the status is opening. A null revision is passed as null, and a missing context as
		// IntPtr.Zero. Each call takes a fresh request id.
		int cid = FT.OpenConversationExt(ipAddress, ipPort, userType, clientID, userName, userPassword, (applRevision==null) ? null : new FT.FTRevision(applRevision), applSignature, ocrp, nbp, ReqID, service, (connectionContext==null ? IntPtr.Zero : connectionContext.ftContext));
		// A negative return is an error code. The status goes back to init so the caller can retry
		// open.
		if (cid < 0)
		{
		    st = Status.init;
		    throw new TorsaRiaException(this, (Error) cid);
		}
		conversationID = cid;
		atLeastOne = true;
	    }
	}

	/// <summary>
	/// Overload of open with optional arguments.
	/// </summary>
	public virtual void open(string ipAddress, ushort ipPort, uint clientID, string userName, string userPassword, UserType userType, ConnectionContext connectionContext)
	{
	    // The defaults are no application revision, signature 0 and an empty service.
	    open(ipAddress, ipPort, clientID, userName, userPassword, userType, connectionContext, null, 0, "");
	}

	/// <summary> Monitors transactions submitted by other users.</summary>
	/// <remarks>The connection must be running. Monitored transactions are notified through the <c>monitorEvent</c>.</remarks>
	public virtual void monitorNamTransactions()
	{
	    lock (SyncStatus)
	    {
		checkStatus(Status.running);
		// Requires running status. Any result other than OK is thrown, and monitoring is then not
		// started.
		Error etran = (Error) FT.StartTransactionMonitoring(conversationID, tmp);
		if (etran != Error.OK) throw new TorsaRiaException(this, etran);
	    }
	}
# endregion API CLASS METHODS

	/// <summary> <c>Open</c> event: this event occurs when the result of an <c>open</c> call is received.
	/// The default implementation does nothing; it is called by the default <c>openEvent</c> handler.</summary>
	public virtual void onOpen(OpenEventArgs oe)
	{
	}

	/// <summary> <c>Monitor</c> event: this event informs the user of transactions submitted by other users.
	/// The default implementation does nothing; it is called by the default <c>monitorEvent</c> handler.</summary>
	public virtual void onMonitor(MonitorEventArgs me)
	{
	}
	/// <summary> <c>Broken</c> event: this event informs the user that the connection was lost.
	/// The default implementation does nothing; it is called by the default <c>brokenEvent</c> handler.</summary>
	public virtual void onBroken()
	{
	}
	/// <summary> <c>Close</c> event: this event informs the user that the connection was closed.
	/// The default implementation does nothing; it is called by the default <c>closeEvent</c> handler.</summary>
	public virtual void onClose()
	{
	}

	/// <summary>The function arguments supplied with delegate <c>OnOpen</c></summary>
	public class OpenEventArgs : TorsaRiaEventArgs
	{
	    /// <summary>Result code of the open request.</summary>
	    public readonly Error result;
	    /// <summary>User name for the marketplace login of the user.</summary>
	    public readonly string userName;
	    /// <summary>Business service identifier.</summary>
	    public readonly uint businessServiceID;
	    /// <summary>Client service identifier.</summary>
	    public readonly uint clientServiceID;
	    /// <summary>Client identifier.</summary>
	    public readonly uint clientID;
	    /// <summary>System date.</summary>
	    public readonly uint systemDate;
	    /// <summary>System time.</summary>
	    public readonly uint systemTime;
	    /// <summary>Market revision.</summary>
	    public readonly Revision marketRevision;
	    /// <summary>FT identifier.</summary>
	    public readonly uint ftID;
	    /// <summary>Environment indicator</summary>
	    public readonly uint environment;
	    /// <summary>Constructor.</summary>
	    internal OpenEventArgs(int error, FT.FTOpenResStruct ftOpenResStruct)
	    {
		// On failure only result is set. The other fields keep their defaults of 0 or null, and
		// marketRevision stays null.
		result = (Error) error;
		if (result == Error.OK)
		{
		    userName = ftOpenResStruct.userName;
		    businessServiceID = ftOpenResStruct.businessServiceID;
		    clientServiceID = ftOpenResStruct.clientServiceID;
		    clientID = ftOpenResStruct.clientID;
		    systemDate = ftOpenResStruct.systemDate;
		    systemTime = ftOpenResStruct.systemTime;
		    marketRevision = new Revision(ftOpenResStruct.marketRevision);
		    ftID = ftOpenResStruct.ftID;
		    environment = ftOpenResStruct.environment;
		}
	    }
	} // Connection.OpenEventArgs

	/// <summary>The function arguments supplied with delegate OnMonitor</summary>
	public class MonitorEventArgs : TorsaRiaEventArgs
	{
	    /// <summary>Class identifier</summary>
	    public readonly uint classID;
	    /// <summary>Key identifier</summary>
	    public readonly uint keyID;
	    /// <summary>Action of the transaction.</summary>
	    public readonly EntityAction entityAction;
	    /// <summary>Transaction ID</summary>
	    public readonly TransactionID transactionID;
	    /// <summary>Transaction status</summary>
	    public readonly TransactionNamStatus status;
	    /// <summary>Market error.</summary>
	    public readonly uint marketError;
	    /// <summary>NAM error.</summary>
	    public readonly uint namError;
	    /// <summary>Local error.</summary>
	    public readonly uint localError;
	    /// <summary>Constructor.</summary>
	    internal MonitorEventArgs(FT.FTTransactionStateStruct ftTransactionStateStruct)
	    {
		classID = ftTransactionStateStruct.classID;
		keyID = ftTransactionStateStruct.keyID;
		entityAction = ftTransactionStateStruct.classAction;
		transactionID = new TransactionID(ftTransactionStateStruct.tid);
		status = ftTransactionStateStruct.status;
		marketError = ftTransactionStateStruct.marketError;
		namError = ftTransactionStateStruct.namError;
		localError = ftTransactionStateStruct.localError;
	    }
	} // Connection.MonitorEventArgs

	/// <summary>Delegate for the open event, see method <c>onOpen</c>.</summary>
	public delegate void OpenEventHandler(object connection, OpenEventArgs oe);

        /// <summary>The connection open event handler.</summary>
        public event OpenEventHandler openEvent
        {
            // Lock-free add: CompareExchange stores the combined delegate only if the field still
            // holds the value read. Otherwise it retries with the newer value, so concurrent adds
            // and removes are not lost.
            add { OpenEventHandler h = openHandlers, h_; do { h_ = h; h = System.Threading.Interlocked.CompareExchange<OpenEventHandler>(ref openHandlers, (OpenEventHandler) System.Delegate.Combine(h_, value), h_); } while (h != h_); }
            remove { OpenEventHandler h = openHandlers, h_; do { h_ = h; h = System.Threading.Interlocked.CompareExchange<OpenEventHandler>(ref openHandlers, (OpenEventHandler) System.Delegate.Remove(h_, value), h_); } while (h != h_); }
        }

	/// <summary>Delegate for the monitor event, see method <c>onMonitor</c>.</summary>
	public delegate void MonitorEventHandler(object connection, MonitorEventArgs me);

        /// <summary>The connection monitor event handler.</summary>
        public event MonitorEventHandler monitorEvent
        {
            // Same compare-and-swap loop as openEvent.
            add { MonitorEventHandler h = monitorHandlers, h_; do { h_ = h; h = System.Threading.Interlocked.CompareExchange<MonitorEventHandler>(ref monitorHandlers, (MonitorEventHandler) System.Delegate.Combine(h_, value), h_); } while (h != h_); }
            remove { MonitorEventHandler h = monitorHandlers, h_; do { h_ = h; h = System.Threading.Interlocked.CompareExchange<MonitorEventHandler>(ref monitorHandlers, (MonitorEventHandler) System.Delegate.Remove(h_, value), h_); } while (h != h_); }
        }

	/// <summary>Delegate for the broken event, see method <c>onBroken</c>.</summary>
	public delegate void BrokenEventHandler(object connection, EventArgs e);

        /// <summary>The event handler for a broken connection.</summary>
        public event BrokenEventHandler brokenEvent
        {
            add { BrokenEventHandler h = brokenHandlers, h_; do { h_ = h; h = System.Threading.Interlocked.CompareExchange<BrokenEventHandler>(ref brokenHandlers, (BrokenEventHandler) System.Delegate.Combine(h_, value), h_); } while (h != h_); }
            remove { BrokenEventHandler h = brokenHandlers, h_; do { h_ = h; h = System.Threading.Interlocked.CompareExchange<BrokenEventHandler>(ref brokenHandlers, (BrokenEventHandler) System.Delegate.Remove(h_, value), h_); } while (h != h_); }
        }

	/// <summary>Delegate for the close event, see method <c>onClose</c>.</summary>
	public delegate void CloseEventHandler(object connection, EventArgs e);

        /// <summary>The event handler for a closed connection.</summary>
        public event CloseEventHandler closeEvent
        {
            add { CloseEventHandler h = closeHandlers, h_; do { h_ = h; h = System.Threading.Interlocked.CompareExchange<CloseEventHandler>(ref closeHandlers, (CloseEventHandler) System.Delegate.Combine(h_, value), h_); } while (h != h_); }
            remove { CloseEventHandler h = closeHandlers, h_; do { h_ = h; h = System.Threading.Interlocked.CompareExchange<CloseEventHandler>(ref closeHandlers, (CloseEventHandler) System.Delegate.Remove(h_, value), h_); } while (h != h_); }
        }

# region PRIVATE EVENT HANDLER VARIABLES
        /// <summary>Event handler variable.</summary>
        private OpenEventHandler openHandlers;
        /// <summary>Event handler variable.</summary>
        private MonitorEventHandler monitorHandlers;
        /// <summary>Event handler variable.</summary>
        private BrokenEventHandler brokenHandlers;
        /// <summary>Event handler variable.</summary>
        private CloseEventHandler closeHandlers;
# endregion PRIVATE EVENT HANDLER VARIABLES

# region PRIVATE DESTRUCTION METHOD
        /// <summary>Destructor. Closes the connection and all dependent objects.</summary>
        internal override void destroy()
        {
	    apiTrace(true);
	    try
	    {
		Error e;
		// True only while dependent objects are being closed or disposed below.
		destroying = true;
		// Dependent objects are closed or disposed together with the connection.
		ArrayList otherObjs;
		lock(Disposable.setOfObjects.SyncRoot)
		{
		    // A child removes itself from setOfObjects when disposed. Iterating over a copy keeps
		    // that removal from breaking the loop. The lock is reentrant on this thread, so the
		    // child's own lock on SyncRoot does not block.
		    otherObjs = new ArrayList(Disposable.setOfObjects);
		    foreach(Disposable o in otherObjs)
		    {
			if (o.parent == this)
			{
			    // destroyInternal has already set st before calling destroy. It is closing after
			    // Close and disposed after Dispose, so each child gets the same operation as its
			    // parent.
			    if (st == Status.closing) o.Close(); else o.Dispose();
			}
		    }
		}
		destroying = false;
		// The conversation is closed only after the children, and conversationID is cleared even
		// when the close reports an error.
		e = (Error) FT.CloseConversation(conversationID);
		conversationID = 0;
		if (e != Error.OK) throw new TorsaRiaException(this, e);
		// An FT.Run failure is logged and not thrown, so destroy still completes.
		e = (Error) FT.Run();
		if (e != Error.OK) Lib.lib.ignoredError(e, "FTRun");
	    }
	    finally
	    {
		apiTrace(false);
	    }
        }
#endregion PRIVATE DESTRUCTION METHOD

# region EVENT PROCESSING METHOD IMPLEMENTATIONS
	/// <summary>Internal OpenEvent Handler.</summary>
	private void myOnOpen(object connection, OpenEventArgs oe)
	{
	    // The shown callbacks always pass this as sender. Dispatching through it reaches a
	    // subclass's on* override.
	    Connection c = (Connection) connection;
	    c.onOpen(oe);
	}

	/// <summary>Internal MonitorEvent Handler.</summary>
	private void myOnMonitor(object connection, MonitorEventArgs me)
	{
	    Connection c = (Connection) connection;
	    c.onMonitor(me);
	}

	/// <summary>Internal BrokenEvent Handler.</summary>
	private void myOnBroken(object connection, EventArgs e)
	{
	    Connection c = (Connection) connection;
	    c.onBroken();
	}

	/// <summary>Internal CloseEvent Handler.</summary>
	private void myOnClose(object connection, EventArgs e)
	{
	    Connection c = (Connection) connection;
	    c.onClose();
	}
# endregion EVENT PROCESSING METHOD IMPLEMENTATIONS


# region PRIVATE API CLASS CALLBACK PROCEDURES
    /// <summary>Callback procedure called internally from API with the result of OpenConversation.</summary>
    void myFTOpenConversResProc(int convID, int result, FT.FTOpenResStruct resStruct)
    {
	apiTrace(true);

	try
	{
	    Lib.lib.activity();
	    lock (SyncStatus)
	    {
		// A result arriving in any other status, for example after Dispose or a broken
		// notification, is dropped and reported through ignoredEvent.
		if (st == Status.opening)
		{
		    OpenEventArgs oe = new OpenEventArgs(result, resStruct);
		    if (result == 0)
		    {
			atLeastOne = true;
			// The id from the callback replaces the one returned by FT.OpenConversationExt.
			conversationID = convID;
			st = Status.running;
		    }
		    else
		    {
			conversationID = 0;
			st = Status.init;
		    }
		    Lib.lib.apiParams(oe);
                    // Handlers run while SyncStatus is held, so other threads calling open, Close
                    // or Dispose on this connection wait until every handler returns.
                    openHandlers(this, oe); // Event
                }
                else ignoredEvent("openEvent");
            }
	}
	finally
	{
	    apiTrace(false);
	}
    }

    /// <summary>Callback procedure called internally from API, when connection to marketplace is lost or closed.</summary>
    void myFTNotifyBrokenProc(int conversationID, FT.FTBrokenTypeEnum brokenType)
    {
	apiTrace(true);

	try
	{
	    Lib.lib.activity();
	    lock (SyncStatus)
	    {
		// ignoredEvent writes no warning for a disposed object, so this drop is silent.
		if (st == Status.disposed) ignoredEvent((brokenType == FT.FTBrokenTypeEnum.lost) ? "brokenEvent" : "closeEvent");
		else
		{
		    // Every status other than disposed, including closing, returns to init so open can be
		    // called again. A lost conversation raises brokenEvent, and any other broken type
		    // raises closeEvent.
		    st = Status.init; // ready to open new conversations
		    if (brokenType == FT.FTBrokenTypeEnum.lost) brokenHandlers(this, EventArgs.Empty); else closeHandlers(this, EventArgs.Empty); // Events in any case
		}
	    }
	}
	finally
	{
	    apiTrace(false);
	}
    }

    /// <summary>Callback procedure for transaction monitoring.</summary>
    void myFTTransactionMonitorProc(int conversationID, FT.FTTransactionStateStruct transactionState)
    {
	apiTrace(true);

	try
	{
	    Lib.lib.activity();
	    lock (SyncStatus)
	    {
		// Monitor notifications are delivered only while running. Others go to ignoredEvent.
		if (st == Status.running)
		{
		    MonitorEventArgs me = new MonitorEventArgs(transactionState);
		    Lib.lib.apiParams(me);
		    monitorHandlers(this, me); // Event
		}
		else ignoredEvent("monitorEvent");
	    }
	}
	finally
	{
	    apiTrace(false);
	}
    }
#endregion PRIVATE API CLASS CALLBACK PROCEDURES
    } // Connection
} // namespace valdario
