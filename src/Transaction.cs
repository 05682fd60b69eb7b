using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace valdario {

/** <summary>Provides the ability to publish entities.
 * <br/>
 * <br/>Has the methods to submit entities and to query the transaction status.
 */
public class Transaction : ConnectionActivity {

    /** <summary>Represents the Transaction.sendEvent SendEventHandler event arguments.</summary>
     * @see #valdario.Transaction.onSend(Transaction.SendEventArgs)
     * @see #valdario.Transaction.sendEvent
     * @see #valdario.Transaction.SendEventHandler
     */
    public class SendEventArgs : TransactionEventArgs {

        internal SendEventArgs(FT.FTSendTransactionResStruct res) : base(res) {
        }
    }

    /** <summary>Represents the Transaction.queryEvent QueryEventHandler event arguments.</summary>
     * @see #valdario.Transaction.onQuery(Transaction.QueryEventArgs)
     * @see #valdario.Transaction.queryEvent
     * @see #valdario.Transaction.QueryEventHandler
     */
    public class QueryEventArgs : TransactionEventArgs {

        internal QueryEventArgs(FT.FTQueryTransStatusStruct res) : base(res) {
        }
    }

    /** <summary>Provides access to information common to event arguments of a request.</summary>
     * @see #valdario.TorsaRiaEventArgs
     * @see #valdario.Transaction.SendEventArgs
     * @see #valdario.Transaction.QueryEventArgs
     */
    public abstract class TransactionEventArgs : TorsaRiaEventArgs {

        /** <summary>The status of the transaction.</summary>
         */
        public readonly TransactionStatus transactionStatus;

        /** <summary>Returns a code giving a reason for the transaction failing.</summary> */
        public readonly int marketReasonCode;

        /** <summary>The entity class's ID.</summary> */
        public readonly uint classID;

        /** <summary>The entity's key ID.</summary> */
        public readonly uint keyID;

        /** <summary>The entity's action.</summary> */
        public readonly EntityAction entityAction;

        /** <summary>The timestamp.</summary> */
        public readonly TimeStamp timeStamp;

        /** <summary>The resulting entity.
         * <br/>
         * <br/><b>Attention:</b> this is null if no entity was returned or its
         * entity class is unknown to the current application.
         */
        public readonly Entity entity;

        internal TransactionEventArgs(FT.FTSendTransactionResStruct res) {
            transactionStatus = res.transactionStatus;
            marketReasonCode = res.marketReasonCode;
            classID = res.classID;
            keyID = res.keyID;
            entityAction = res.entityAction;
            timeStamp = new TimeStamp(res.timeStamp);
            entity = null;
            // An entity is built only when a class ID and a data pointer are both present.
            // Otherwise, or when the class is not known here, entity stays null.
            if (res.resultClassID != 0 && res.resultObject != IntPtr.Zero) {
                EntityClass ec = EntityClass.getEntityClassForConstructor((uint)res.resultClassID,
                    "Transaction.SendEventArgs");
                if (ec != null) {
                    entity = new Entity(ec);
                    // This copies ec.size bytes from native memory into the managed array. The
                    // entity therefore stays valid after the callback returns, but the native
                    // buffer must hold at least ec.size bytes.
                    Marshal.Copy(res.resultObject, entity.data, 0, (int)ec.size);
                } // else ignored
            }
        }

        internal TransactionEventArgs(FT.FTQueryTransStatusStruct res) {
            transactionStatus = res.result;
            marketReasonCode = res.reasonCode;
            classID = res.classID;
            keyID = res.keyID;
            entityAction = res.classAction;
            timeStamp = new TimeStamp(res.timeStamp);
            entity = null;
            // This applies the same rule as the send result: it needs a nonzero class ID, a
            // non-null pointer and a known class.
            if (res.resClassID != 0 && res.resEntity != IntPtr.Zero) {
                EntityClass ec = EntityClass.getEntityClassForConstructor(res.resClassID, "Transaction.QueryEventArgs");
                if (ec != null) {
                    entity = new Entity(ec);
                    Marshal.Copy(res.resEntity, entity.data, 0, (int)ec.size);
                } // else ignored
            }
        }
    }

    /** <summary>Represents the Transaction.sendEvent SendEventHandler handler.</summary>
     * <br/>
     * @param transaction the source of the event.
     * @param se the event's arguments.
     * @see #valdario.Transaction.SendEventHandler
     */
    public delegate void SendEventHandler(object transaction, SendEventArgs se);

    /** <summary>Represents the Transaction.queryEvent QueryEventHandler event.</summary>
     * @param transaction the source of the event.
     * @param qe the event's arguments.
     * @see #valdario.Transaction.QueryEventHandler
     */
    public delegate void QueryEventHandler(object transaction, QueryEventArgs qe);

    private TransactionID tid;
    private FT.FTTransactionID ftTid;
    /// <summary>
    /// These delegates are handed to FT as callbacks. Keeping them in fields keeps them reachable
    /// for as long as this transaction lives.
    /// </summary>
    private readonly FT.FTSendTransactionResProcExt strp;
    private readonly FT.FTQueryTransStatusProc qtsp;
    private SendEventHandler sendHandlers;
    private QueryEventHandler queryHandlers;

    /** <summary>Creates a new transaction.
     * <br/>
     * <br/>The transaction ID is obtained when the transaction is sent.
     * <br/>
     * <br/><b>Important:</b> This class is not thread-safe.
     * @param connection the TorsaRia connection
     * @see #valdario.Lib.option_async
     */
    public Transaction(Connection connection) : this(connection, null) {
    }

    /** <summary>Creates a transaction where the transaction ID may already be known.</summary>
     * @param connection the TorsaRia connection
     * @param transactionID the identity of an existing transaction.
     * If not null, the transaction is already running and its status may be queried.
     * Otherwise, the transaction ID is obtained later by sending the transaction.
     * @see #valdario.Lib.option_async
     */
    public Transaction(Connection connection, TransactionID transactionID)
        : base("Transaction", connection) {
        apiTrace(true);
        try {
            strp = myFTSendTransactionResProcExt;
            qtsp = myFTQueryTransStatusProc;
            // Combine appends, so the private forwarders always run first and call the virtual
            // onSend/onQuery before any subscriber. Outside code cannot name them to remove them,
            // so the chains never become null and the callbacks invoke them without a null check.
            sendHandlers = new SendEventHandler(myOnSend);
            queryHandlers = new QueryEventHandler(myOnQuery);
            // With a known ID the transaction starts as running, so queryStatus works at once.
            // send requires opening, so such a transaction can never be sent.
            if (transactionID != null) {
                tid = transactionID;
                ftTid = new FT.FTTransactionID(tid);
                st = Status.running;
                // For example, IDs 1, 2, 5 and timestamp (100, 7) give
                // "businessServiceID=1,clientServiceID=2,clientID=5,timeStamp=(100,7)".
                internalName = "businessServiceID=" + tid.businessServiceID +
                    ",clientServiceID=" + tid.clientServiceID +
                    ",clientID=" + tid.clientID +
                    // conversationID is dynamic
                    ",timeStamp=(" + tid.timeStamp.seconds + "," + tid.timeStamp.counter + ")";
            } else {
                internalName = "";
                st = Status.opening;
            }
        } finally { apiTrace(false); }
    }

    /** <summary>The transaction identity corresponding to the last invocation of method send()
     * (or from the transactionID parameter of the constructor).</summary>
     * @see #valdario.Transaction.send(Entity, uint, EntityAction, bool, Mask)
     */
    public virtual TransactionID transactionID { get { return tid; } }

    /** <summary>Sends a transaction.
     * @param entity the entity to be published.
     * @param keyID the key ID of the entity.
     * @param entityAction the type of action performed by this entity.
     * @param entityResultRequired flag to return the resulting entity with the response.
     * @param entityMask a previously created entity class mask or {@code null}.
     * @throws TorsaRiaException if the arguments are invalid.
     * @see #valdario.Transaction.transactionID
     * @see #valdario.Lib.option_async
     * @see #valdario.Transaction.sendEvent
     */
    public virtual void send(Entity entity, uint keyID, EntityAction entityAction,
        bool entityResultRequired, Mask entityMask) {
        lock (SyncStatus) {
            // send is allowed only while opening, so a transaction is sent once unless a failure
            // below returns it to opening.
            checkStatus(Status.opening);
            parent.checkStatus(Status.running);
            if (entityMask != null) entityMask.checkStatus(Status.running);
            if (entity == null) throw new TorsaRiaException(this,
                Error.invalidEntity, "null entity");
            // Responses raise events only while running, so the status changes before the native
            // calls. Each failure path restores opening so the caller can retry.
            st = Status.running;
            // The array is pinned so dataPtr stays valid during the native calls. The handle is
            // freed in the finally block, even when MakeTransactionIDExt fails.
            GCHandle dataObj = GCHandle.Alloc(entity.data, GCHandleType.Pinned);
            IntPtr dataPtr = Marshal.UnsafeAddrOfPinnedArrayElement(entity.data, (int)entity.dataStart);
            Error r;
            try {
                // Every send gets a fresh ID, and tid and internalName are rebuilt from it before
                // sending.
                ftTid = new FT.FTTransactionID(null);
                r = (Error)FT.MakeTransactionIDExt(connection.conversationID, entity.ec.id, ftTid);
                if (r != Error.OK) {
                    st = Status.opening;
                    throw new TorsaRiaException(this, r);
                }
                tid = new TransactionID(ftTid);
                internalName = "businessServiceID=" + tid.businessServiceID +
                    ",clientServiceID=" + tid.clientServiceID +
                    ",clientID=" + tid.clientID +
                    // conversationID is dynamic
                    ",timeStamp=(" + tid.timeStamp.seconds + "," + tid.timeStamp.counter + ")";
                r = (Error)FT.SendTransactionExt(((Connection)parent).conversationID,
                    ftTid, entityAction, entity.ec.id, keyID, dataPtr, strp,
                    entityResultRequired? 1: 0, entityMask == null? IntPtr.Zero: entityMask.m, 0);
            } finally { dataObj.Free(); }
            // This check runs after the handle is freed. A failed send leaves tid holding the new
            // ID but the status back at opening.
            if (r != Error.OK) {
                st = Status.opening;
                throw new TorsaRiaException(this, r);
            }
        }
    }

    /** <summary>Sends a request to add an entity.
     * @param entity the entity to be published.
     * @param keyID the key ID of the entity.
     * @throws TorsaRiaException if the arguments are invalid.
     * @see #valdario.Transaction.transactionID
     * @see #valdario.Lib.option_async
     * @see #valdario.Transaction.sendEvent
     */
    public virtual void send(Entity entity, uint keyID) { // entityMask = null
        send(entity, keyID, EntityAction.add, false, null);
    }

    /** <summary>Sends a {@code queryStatus} request.
     * @param entityResultRequired flag to return the resulting entity with the response.
     * @throws TorsaRiaException if the arguments are invalid.
     * @see #valdario.Transaction.transactionID
     * @see #valdario.Lib.option_async
     * @see #valdario.Transaction.queryEvent
     */
    public virtual void queryStatus(bool entityResultRequired) {
        lock (SyncStatus) {
            // queryStatus needs running, either from a successful send or from an ID given to the
            // constructor.
            checkStatus(Status.running);
            parent.checkStatus(Status.running);
            Error r = (Error)FT.QueryTransactionStatus(
                ((Connection)parent).conversationID, 0,
                ftTid, qtsp, entityResultRequired? 1: 0);
            if (r != Error.OK) throw new TorsaRiaException(this, r);
        }
    }

    /** <summary>Occurs when the service node responds to {@code Transaction.send()} requests.</summary>
     * @see #valdario.Transaction.onSend(Transaction.SendEventArgs)
     * @see #valdario.Transaction.SendEventHandler
     */
    public event SendEventHandler sendEvent {
        // This is a lock-free update, since delegates are immutable. The combined chain is stored
        // only if the field still holds the value read, and otherwise the loop retries with the
        // newer value. Removing a handler that is not subscribed leaves the chain unchanged.
        add { SendEventHandler e, r = sendHandlers;
            do { e = r; SendEventHandler n = (SendEventHandler)Delegate.Combine(
                e, value); r = Interlocked.CompareExchange(ref sendHandlers, n, e); } while (r != e); }
        remove { SendEventHandler e, r = sendHandlers;
            do { e = r; SendEventHandler n = (SendEventHandler)Delegate.Remove(
                e, value); r = Interlocked.CompareExchange(ref sendHandlers, n, e); } while (r != e); }
    }

    /** <summary>Occurs when the service node responds to {@code Transaction.queryStatus()} requests.</summary>
     * @see #valdario.Transaction.onQuery(Transaction.QueryEventArgs)
     * @see #valdario.Transaction.QueryEventHandler
     */
    public event QueryEventHandler queryEvent {
        // This uses the same compare-and-retry scheme as sendEvent.
        add { QueryEventHandler e, r = queryHandlers;
            do { e = r; QueryEventHandler n = (QueryEventHandler)Delegate.Combine(
                e, value); r = Interlocked.CompareExchange(ref queryHandlers, n, e); } while (r != e); }
        remove { QueryEventHandler e, r = queryHandlers;
            do { e = r; QueryEventHandler n = (QueryEventHandler)Delegate.Remove(
                e, value); r = Interlocked.CompareExchange(ref queryHandlers, n, e); } while (r != e); }
    }

    /** <summary>Handles the sendEvent SendEventHandler event.</summary>
     * <br/>
     * @param se the event's arguments.
     * @see #valdario.Transaction.sendEvent
     * @see #valdario.Transaction.SendEventHandler
     * @see #valdario.Lib.option_async
     */
    public virtual void onSend(SendEventArgs se) {
    }

    /** <summary>Handles the queryEvent QueryEventHandler event.</summary>
     * <br/>
     * @param qe the event's arguments.
     * @see #valdario.Transaction.queryEvent
     * @see #valdario.Transaction.QueryEventHandler
     * @see #valdario.Lib.option_async
     */
    public virtual void onQuery(QueryEventArgs qe) {
    }

    internal override void destroy() {
        closeAsDispose();
    }

    /** Called when the server has sent a response to our send */
    // inside a FT dispatcher thread
    private void myFTSendTransactionResProcExt(int conversationID, uint reqID, FT.FTSendTransactionResStruct res) {
        apiTrace(true);
        try {
            Lib.lib.activity();
            // Handlers run while SyncStatus is held. send or queryStatus called from a handler
            // re-enters on the same thread, while other threads wait until the handlers return.
            lock (SyncStatus) {
                // Responses that arrive while the status is not running are reported through
                // ignoredEvent and never reach handlers.
                if (st == Status.running) {
                    SendEventArgs se = new SendEventArgs(res);
                    Lib.lib.apiParams(se);
                    // Only the handler chain is timed, and the stopwatch is reset so each callback
                    // is measured from zero.
                    Lib.lib.Txclbk_measurement.Start();
                    sendHandlers(this, se);
                    Lib.lib.Txclbk_measurement.Stop();
                    Lib.lib.tx_min_max_avg_upd(Lib.lib.ElapsedMicroseconds(Lib.lib.Txclbk_measurement));
                    Lib.lib.Txclbk_measurement.Reset();
                } else ignoredEvent("sendEvent");
            }
        } finally { apiTrace(false); }
    }

    // inside a FT dispatcher thread
    private void myFTQueryTransStatusProc(int conversationID, uint reqID,
        FT.FTTransactionID transID, FT.FTQueryTransStatusStruct res) {
        apiTrace(true);
        try {
            Lib.lib.activity();
            lock (SyncStatus) {
                if (st == Status.running) {
                    QueryEventArgs qe = new QueryEventArgs(res);
                    Lib.lib.apiParams(qe);
                    queryHandlers(this, qe);
                } else ignoredEvent("queryEvent");
            }
        } finally { apiTrace(false); }
    }

    private void myOnSend(object transaction, SendEventArgs se) {
        // The chains are only ever invoked with this, so the cast holds and t is this transaction.
        Transaction t = (Transaction)transaction;
        t.onSend(se);
    }

    private void myOnQuery(object transaction, QueryEventArgs qe) {
        Transaction t = (Transaction)transaction;
        t.onQuery(qe);
    }
}
}
