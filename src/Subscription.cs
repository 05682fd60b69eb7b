using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace valdario {

/** <summary>Provides the ability to subscribe to entities.</summary>
 * <br/>
 * <b>Note:</b> There are numerous error messages that are regarded as <i>informational messages</i>.
 * These error messages are delivered to the Subscription.closeEvent CloseEventHandler event.
 * A client application that uses this API may ignore these client side error messages, or use application-code to
 * determine any required actions.
 */
public class Subscription : ConnectionActivity {

    /** <summary>Represents the Subscription.openEvent OpenEventHandler handler arguments.</summary>
     * @see #valdario.Lib.option_async
     * @see #valdario.Subscription.onOpen(Subscription.OpenEventArgs)
     * @see #valdario.Subscription.openEvent
     * @see #valdario.Subscription.OpenEventHandler
     */
    public class OpenEventArgs : TorsaRiaEventArgs {

        /** <summary>The result of the Subscription.open()
         * operation.</summary>
         * @nodelist <description>Possible error codes:
         *     @item <description><term>Error.OK</term><description>No error.</description>
         *     @item <description><term>Error.chnlError</term><description>The server was unable to open the subscription.</description>
         *     @item <description><term>Error.chnlNoReply</term><description>There was no response from the server when the
         * subscriber attempted to create the subscription.</description>
         *     @item <description><term>Error.queueFull</term><description>The subscriber's outgoing send buffer overflowed.
         * The subscriber is not able to send any subsequent messages until there is room in the buffer.</description>
         *     @item <description><term>Error.connBroken</term><description>The connection has been interrupted and no communication
         * is possible.</description>
         * </description> @endnodelist
         */
        public readonly Error result;

        /** <summary>A flag indicating whether the subscription stream is being reset.</summary> */
        public readonly bool resetClass;

        /** <summary>The entity class version that is associated with the subscription.</summary> */
        public readonly uint classVersion;

        /// <summary>
        /// result comes from the callback's own result code, not from res. A nonzero resetClass
        /// counts as true.
        /// </summary>
        internal OpenEventArgs(Error e, FT.FTSubscribeResStruct res) {
            result = e;
            resetClass = res.resetClass != 0;
            classVersion = res.classVersion;
        }
    }

    /** <summary>Represents the Subscription.notifyEvent NotifyEventHandler handler arguments.</summary>
     * @see #valdario.Subscription.onNotify(Subscription.NotifyEventArgs)
     * @see #valdario.Subscription.notifyEvent
     * @see #valdario.Subscription.NotifyEventHandler
     */
    public class NotifyEventArgs : TorsaRiaEventArgs {

        /** <summary>Type of entity update.</summary>
         */
        public readonly EntityAction entityAction;

        /** <summary>The ID of the key that is associated with this entity.</summary>
         */
        public readonly int keyID;

        /** <summary>The timestamp that is set by the server or a publisher.</summary> */
        public readonly TimeStamp timeStamp;

        /** <summary>A flag that indicates if the entity was masked.</summary>
         */
        public readonly bool isMasked;

        /** <summary>The entity itself.</summary> */
        public readonly Entity entity;

        internal NotifyEventArgs(FT.FTNotifySubscribeResStruct res, EntityClass ec) {
            // The notification must belong to this subscription's class. A mismatch throws
            // InternalError rather than copying bytes laid out for another class.
            if (res.classID != ec.id) throw new InternalError(this, "expected classID " +
                ec.id + " instead of " + res.classID);
            entityAction = res.entityAction;
            keyID = res.keyID;
            // A missing native timestamp stays null here instead of becoming 0.0.
            timeStamp = res.timeStamp == null ? null : new TimeStamp(res.timeStamp);
            isMasked = res.isMasked != 0;
            // Without an object pointer the event carries no entity. With one, the length must
            // equal ec.size exactly, since that many bytes are copied into a new Entity; any other
            // length throws InternalError.
            if (res.marketObject == IntPtr.Zero) entity = null;
            else {
                if (res.lenMarketObject != ec.size) throw new InternalError(this,
                    "expected lenMarketObject " + ec.size + " instead of " + res.lenMarketObject);
                entity = new Entity(ec);
                Marshal.Copy(res.marketObject, entity.data, 0, (int)ec.size);
            }
        }
    }

    /** <summary>Represents the Subscription.closeEvent CloseEventHandler handler arguments.</summary>
     * @see #valdario.Subscription.onClose(Subscription.CloseEventArgs)
     * @see #valdario.Subscription.closeEvent
     * @see #valdario.Subscription.CloseEventHandler
     */
    public class CloseEventArgs : TorsaRiaEventArgs {

        /** <summary>The reason the subscription was closed.</summary>
         * @nodelist <description>Possible error codes:
         *     @item <description><term>Error.OK</term><description>No error.</description>
         *     @item <description><term>Error.chnlError</term><description>The subscriber has detected system or network problems
         * when trying to establish or maintain a connection.</description>
         *     @item <description><term>Error.connBroken</term><description>There is a problem in establishing
         * the subscription, such as a connection broken condition.</description>
         *     @item <description><term>Error.outQueueFull</term><description>During startup,
         * the subscriber's build up of data overflowed its buffer.</description>
         *     @item <description><term>Error.queueFull</term><description>The subscriber's
         * outgoing send buffer overflowed.</description>
         *     @item <description><term>Error.subscrDeleted</term><description>The server issued
         * a subscribe stop message in order to delete the subscription.</description>
         *     @item <description><term>Error.subscrUnauth</term><description>The subscriber does
         * not have the authority to create subscriptions.</description>
         *     @item <description><term>Error.subscrMsgFormat</term><description>The wrong type of
         * message was sent to delete a subscription.</description>
         */
        public readonly Error result;

        internal CloseEventArgs(Error e) {
            result = e;
        }
    }

    /// <summary>
    /// Assigned by the start reply. refreshEntity and destroy pass it to the native calls.
    /// </summary>
    private int subscriptionID;
    /// <summary>
    /// Set by open. Notifications are checked and decoded against this class.
    /// </summary>
    private EntityClass ec;
    private bool autoDispose;
    /// <summary>
    /// The callbacks are held in fields so they stay reachable while native code may call them. A
    /// delegate passed only as a temporary could be collected.
    /// </summary>
    private readonly FT.FTSubscribeResProcExt srp;
    private readonly FT.FTNotifySubscribeResProcExt nsrp;
    /// <summary>
    /// Each chain starts with a private forwarder, so it is never null and the callbacks invoke it
    /// without a null check. The virtual on... method runs before any subscribed handler.
    /// </summary>
    private OpenEventHandler openHandlers;
    private NotifyEventHandler notifyHandlers;
    private IdleEventHandler idleHandlers;
    private BrokenEventHandler brokenHandlers;
    private CloseEventHandler closeHandlers;

    /** <summary>Creates a new subscription.</summary>
     * <br/>
     * <br/><b>Important:</b> This class is not thread-safe.
     * @param connection the TorsaRia connection
     * @see #valdario.Lib.option_async
     */
    public Subscription(Connection connection) : base("Subscription", connection) {
        apiTrace(true);
        try {
            // Auto-disposal starts off. It is turned on by open with QueryType.past or by the
            // property.
            autoDispose = false;
            srp = myFTSubscribeResProcExt;
            nsrp = myFTNotifySubscribeResProcExt;
            openHandlers = new OpenEventHandler(myOnOpen);
            notifyHandlers = new NotifyEventHandler(myOnNotify);
            idleHandlers = new IdleEventHandler(myOnIdle);
            brokenHandlers = new BrokenEventHandler(myOnBroken);
            closeHandlers = new CloseEventHandler(myOnClose);

        } finally { apiTrace(false); }
    }

    /** <summary>If enabled, the subscription is disposed when it becomes idle.</summary>
     * <br/>
     * <br/>The default is no auto-disposal; opening with QueryType.past enables it.
     */
    public virtual bool autoDisposeOnIdle { set { autoDispose = value; } get { return autoDispose; } }

    /** <summary>Requests the creation of an entity class subscription.
     * <br/>
     * <br/>This operation sends a subscription request that may be executed
     * asynchronously.  The completion of this operation will result in an
     * openEvent being raised.
     * @param entityClass the entity class.
     * @param subscribeFlow the type of entities to receive.
     * @param classVersion the expected entity class version.
     * @param classTimeStamp the entity class's publish timestamp.
     * @param queryType type of query to perform.
     * @param keyID the key ID that is used to retrieve the entities.
     * @param keyValue the key value that is used to retrieve the entities, or null.
     * @param filter a previously created filter or null.
     * @param subscrMask a previously created entity class mask or null.
     * @throws TorsaRiaException if the arguments are invalid.
     * @see #valdario.Lib.option_async
     * @see #valdario.Subscription.openEvent
     */
    public virtual void open(EntityClass entityClass, SubscribeFlow subscribeFlow,
        uint classVersion, TimeStamp classTimeStamp, QueryType queryType, uint keyID,
        KeyValue keyValue, Filter filter, Mask subscrMask) {
        // Checked before taking the lock. A null class is reported as noSuchEntityClass.
        if (entityClass == null) throw new TorsaRiaException(this,
            Error.noSuchEntityClass, "null EntityClass");
        lock (SyncStatus) {
            internalName = "classID=" + entityClass.id;
            // Requires this subscription in init, the connection running, and any given key value,
            // filter and mask running too. A failing check throws before ec or the status change.
            checkStatus(Status.init);
            parent.checkStatus(Status.running);
            if (keyValue != null) keyValue.checkStatus(Status.running);
            if (filter != null) filter.checkStatus(Status.running);
            if (subscrMask != null) subscrMask.checkStatus(Status.running);
            ec = entityClass;
            // Set before the native call, because the start reply is handled only while the status
            // is opening.
            st = Status.opening;
            // A past query switches on disposal when the subscription goes idle. Other query types
            // keep the current setting.
            if (queryType == QueryType.past) autoDispose = true;
            int r = FT.StartSubscribeClassExt(((Connection)parent).conversationID,
                FT.FTComunicationModeEnum.ackUnrequired,
                subscribeFlow, ec.id, classVersion,
                classTimeStamp == null? null: new FT.FTTimeStamp(classTimeStamp),
                queryType, keyID, keyValue == null? null: keyValue.kv, null, 
                srp, nsrp, 0, filter == null? 0: filter.filterID,
                subscrMask == null? IntPtr.Zero: subscrMask.m);
            // Only a negative return is an error, and its value is the Error code. The status then
            // returns to init so open can be tried again.
            if (r < 0) {
                st = Status.init;
                throw new TorsaRiaException(this, (Error)r);
            }
        }
    }

    /** <summary>Requests the creation of an entity class subscription.
     * <br/>
     * <br/>This operation sends a subscription request that may be executed
     * asynchronously.  The completion of this operation will result in an
     * openEvent being raised.
     * @param classID the entity class ID.
     * @param subscribeFlow the type of entities to receive.
     * @param classVersion the expected entity class version.
     * @param classTimeStamp the entity class's publish timestamp.
     * @param queryType type of query to perform.
     * @param keyID the key ID that is used to retrieve the entities.
     * @param keyValue the key value that is used to retrieve the entities, or null.
     * @param filter a previously created filter or null.
     * @param subscrMask a previously created entity class subscription mask or null.
     * @throws TorsaRiaException if the arguments are invalid.
     * @see #valdario.Lib.option_async
     * @see #valdario.Subscription.openEvent
     */
    public virtual void open(uint classID, SubscribeFlow subscribeFlow,
        uint classVersion, TimeStamp classTimeStamp, QueryType queryType, uint keyID,
        KeyValue keyValue, Filter filter, Mask subscrMask) {
        open(EntityClass.getEntityClassChecked(classID, ""), subscribeFlow,
            classVersion, classTimeStamp, queryType, keyID, keyValue, filter, subscrMask);
    }

    /** <summary>Opens a subscription to the current version of the entity class.
     * <br/>
     * <br/>This method is like calling
     * open(classID, SubscribeFlow.all, 0, null, QueryType.all, 0, null, null, null).
     * @param classID the entity class ID.
     * @throws TorsaRiaException if the entity class is unknown.
     * @see #valdario.Lib.option_async
     * @see #valdario.Subscription.openEvent
     */
    public virtual void open(uint classID) {
        open(classID, SubscribeFlow.all, 0, null, QueryType.all, 0, null, null, null);
    }

    /** <summary>Opens a subscription to the current version of the named entity class.
     * <br/>
     * <br/>This method is like calling
     * open(className, SubscribeFlow.all, 0, null, QueryType.all, 0, null, null, null).
     * @param className the entity class name.
     * @throws TorsaRiaException if the entity class is unknown.
     * @see #valdario.Lib.option_async
     * @see #valdario.Subscription.openEvent
     */
    public virtual void open(string className) {
        open(className, SubscribeFlow.all, 0, null, QueryType.all, 0, null, null, null);
    }

    /** <summary>Opens a subscription to the current version of the entity class.
     * <br/>
     * <br/>This method is like calling
     * open(entityClass, SubscribeFlow.all, 0, null, QueryType.all, 0, null, null, null).
     * @param entityClass the entity class.
     * @throws TorsaRiaException if the entity class is null.
     * @see #valdario.Lib.option_async
     * @see #valdario.Subscription.openEvent
     */
    public virtual void open(EntityClass entityClass) {
        open(entityClass, SubscribeFlow.all, 0, null, QueryType.all, 0, null, null, null);
    }

    /** <summary>Requests the creation of an entity class subscription.
     * <br/>
     * <br/>This operation sends a subscription request that may be executed
     * asynchronously.  The completion of this operation will result in an
     * openEvent being raised.
     * @param className the entity class name.
     * @param subscribeFlow the type of entities to receive.
     * @param classVersion the expected entity class version.
     * @param classTimeStamp the entity class's publish timestamp.
     * @param queryType type of query to perform.
     * @param keyID the key ID that is used to retrieve the entities.
     * @param keyValue the key value that is used to retrieve the entities, or null.
     * @param filter a previously created filter or null.
     * @param subscrMask a previously created entity class subscription mask or null.
     * @throws TorsaRiaException if the arguments are invalid.
     * @see #valdario.Lib.option_async
     * @see #valdario.Subscription.openEvent
     */
    public virtual void open(string className, SubscribeFlow subscribeFlow,
        uint classVersion, TimeStamp classTimeStamp, QueryType queryType, uint keyID,
        KeyValue keyValue, Filter filter, Mask subscrMask) {
        open(EntityClass.getEntityClassChecked(0, className), subscribeFlow,
            classVersion, classTimeStamp, queryType, keyID, keyValue, filter, subscrMask);
    }

    /** <summary>Requests a refresh of a specific entity on this subscription.
     * <br/>
     * <br/>This operation sends a request that will be executed asynchronously.
     * The completion of this call will result in a notification
     * event being raised like any other entity arriving on the subscription.
     * @param entity the entity (whose entity class must be this subscription's).
     * @param keyID the key ID that is used to retrieve the entity.
     * @throws TorsaRiaException if the arguments are invalid.
     * @see #valdario.Lib.option_async
     * @see #valdario.Subscription.notifyEvent
     */
    public virtual void refreshEntity(Entity entity, uint keyID) {
        // Requires a non-null entity, with this subscription and the connection both running. The
        // entity's class must be the very EntityClass object this subscription was opened with,
        // compared by reference rather than by ID.
        if (entity == null) throw new TorsaRiaException(this,
            Error.invalidEntity, "null entity");
        lock (SyncStatus) {
            checkStatus(Status.running);
            parent.checkStatus(Status.running);
            if (entity.ec != ec) throw new TorsaRiaException(this, Error.invalidEntity,
                "expected " + ec.name + " entity instead of " + entity.ec.name + " entity");
            // Refreshing turns off auto-disposal. A later idle notification still raises idleEvent
            // but no longer disposes the subscription.
            autoDispose = false;
            // entity.data is pinned only for the duration of RefreshEntity. The pointer starts at
            // dataStart and is invalid once the handle is freed.
            GCHandle dataObj = GCHandle.Alloc(entity.data, GCHandleType.Pinned);
            IntPtr dataPtr = Marshal.UnsafeAddrOfPinnedArrayElement(entity.data, (int)entity.dataStart);
            Error r;
            try {
                r = (Error)FT.RefreshEntity(((Connection)parent).conversationID,
                    ec.id, subscriptionID, dataPtr, keyID);
            } finally { dataObj.Free(); }
            if (r != Error.OK) throw new TorsaRiaException(this, r);
        }
    }

    /** <summary>Represents the Subscription.openEvent OpenEventHandler.</summary>
     * <br/>
     * @param subscription the source of the event.
     * @param oe the event's arguments.
     * @see #valdario.Subscription.OpenEventHandler
     */
    public delegate void OpenEventHandler(object subscription, OpenEventArgs oe);

    /** <summary>Represents the Subscription.notifyEvent NotifyEventHandler event.</summary>
     * <br/>
     * @param subscription the source of the event.
     * @param ne the event's arguments.
     * @see #valdario.Subscription.NotifyEventHandler
     */
    public delegate void NotifyEventHandler(object subscription, NotifyEventArgs ne);

    /** <summary>Represents the Subscription.idleEvent IdleEventHandler event.</summary>
     * <br/>
     * @param subscription the source of the event.
     * @param e the event's arguments.
     * @see #valdario.Subscription.IdleEventHandler
     */
    public delegate void IdleEventHandler(object subscription, EventArgs e);

    /** <summary>Represents the Subscription.brokenEvent BrokenEventHandler event.</summary>
     * <br/>
     * @param subscription the source of the event.
     * @param e the event's arguments.
     * @see #valdario.Subscription.BrokenEventHandler
     */
    public delegate void BrokenEventHandler(object subscription, EventArgs e);

    /** <summary>Represents the Subscription.closeEvent CloseEventHandler event.</summary>
     * <br/>
     * @param subscription the source of the event.
     * @param ce the event's arguments.
     * @see #valdario.Subscription.CloseEventHandler
     */
    public delegate void CloseEventHandler(object subscription, CloseEventArgs ce);

    /** <summary>Occurs when the server acknowledges a subscription request.</summary>
     * @see #valdario.Subscription.openEvent
     * @see #valdario.Subscription.OpenEventHandler
     * @see #valdario.Subscription.OpenEventArgs
     */
    public event OpenEventHandler openEvent {
        // This is a lock-free update: it combines with the last value seen and swaps only if the
        // field still holds that value. Otherwise it retries with the value CompareExchange
        // returned, so concurrent add or remove calls are not lost.
        add { OpenEventHandler e, r = openHandlers;
            do { e = r; OpenEventHandler n = (OpenEventHandler)Delegate.Combine(
                e, value); r = Interlocked.CompareExchange(ref openHandlers, n, e); } while (r != e); }
        remove { OpenEventHandler e, r = openHandlers;
            do { e = r; OpenEventHandler n = (OpenEventHandler)Delegate.Remove(
                e, value); r = Interlocked.CompareExchange(ref openHandlers, n, e); } while (r != e); }
    }

    /** <summary>Occurs when an entity of this subscribed entity class arrives.</summary>
     * @see #valdario.Subscription.NotifyEventHandler
     * @see #valdario.Subscription.NotifyEventArgs
     */
    public event NotifyEventHandler notifyEvent {
        add { NotifyEventHandler e, r = notifyHandlers;
            do { e = r; NotifyEventHandler n = (NotifyEventHandler)Delegate.Combine(
                e, value); r = Interlocked.CompareExchange(ref notifyHandlers, n, e); } while (r != e); }
        remove { NotifyEventHandler e, r = notifyHandlers;
            do { e = r; NotifyEventHandler n = (NotifyEventHandler)Delegate.Remove(
                e, value); r = Interlocked.CompareExchange(ref notifyHandlers, n, e); } while (r != e); }
    }

    /** <summary>Occurs when the subscription becomes idle.</summary>
     * <br/>
     * <br/>If autoDisposeOnIdle is set, the subscription is disposed after this event.
     * @see #valdario.Subscription.autoDisposeOnIdle
     * @see #valdario.Subscription.IdleEventHandler
     */
    public event IdleEventHandler idleEvent {
        add { IdleEventHandler e, r = idleHandlers;
            do { e = r; IdleEventHandler n = (IdleEventHandler)Delegate.Combine(
                e, value); r = Interlocked.CompareExchange(ref idleHandlers, n, e); } while (r != e); }
        remove { IdleEventHandler e, r = idleHandlers;
            do { e = r; IdleEventHandler n = (IdleEventHandler)Delegate.Remove(
                e, value); r = Interlocked.CompareExchange(ref idleHandlers, n, e); } while (r != e); }
    }

    /** <summary>Occurs when the connection is broken.</summary>
     * @see #valdario.Subscription.BrokenEventHandler
     */
    public event BrokenEventHandler brokenEvent {
        add { BrokenEventHandler e, r = brokenHandlers;
            do { e = r; BrokenEventHandler n = (BrokenEventHandler)Delegate.Combine(
                e, value); r = Interlocked.CompareExchange(ref brokenHandlers, n, e); } while (r != e); }
        remove { BrokenEventHandler e, r = brokenHandlers;
            do { e = r; BrokenEventHandler n = (BrokenEventHandler)Delegate.Remove(
                e, value); r = Interlocked.CompareExchange(ref brokenHandlers, n, e); } while (r != e); }
    }

    /** <summary>Occurs when the subscription is closed.</summary>
     * <br/>
     * @see #valdario.Subscription.CloseEventHandler
     */
    public event CloseEventHandler closeEvent {
        add { CloseEventHandler e, r = closeHandlers;
            do { e = r; CloseEventHandler n = (CloseEventHandler)Delegate.Combine(
                e, value); r = Interlocked.CompareExchange(ref closeHandlers, n, e); } while (r != e); }
        remove { CloseEventHandler e, r = closeHandlers;
            do { e = r; CloseEventHandler n = (CloseEventHandler)Delegate.Remove(
                e, value); r = Interlocked.CompareExchange(ref closeHandlers, n, e); } while (r != e); }
    }

    /** <summary>Handles the openEvent OpenEventHandler event.</summary>
     * <br/>
     * <br/>Called when a subscription request is acknowledged by the server.
     * @param oe information about the activity that raised the event
     * @see #valdario.Subscription.openEvent
     * @see #valdario.Subscription.OpenEventHandler
     * @see #valdario.Lib.option_async
     */
    public virtual void onOpen(OpenEventArgs oe) {
    }

    /** <summary>Handles the notifyEvent NotifyEventHandler event.</summary>
     * <br/>
     * <br/>Called when an entity arrives.
     * @param ne information about the activity that raised the event
     * @see #valdario.Subscription.notifyEvent
     * @see #valdario.Subscription.NotifyEventHandler
     * @see #valdario.Lib.option_async
     */
    public virtual void onNotify(NotifyEventArgs ne) {
    }

    /** <summary>Handles the idleEvent IdleEventHandler event.</summary>
     * <br/>
     * <br/>Called when a subscription goes idle.
     * @see #valdario.Subscription.idleEvent
     * @see #valdario.Subscription.IdleEventHandler
     * @see #valdario.Lib.option_async
     */
    public virtual void onIdle() {
    }

    /** <summary>Handles the brokenEvent BrokenEventHandler event.</summary>
     * <br/>
     * <br/>Called when the connection is broken.
     * @see #valdario.Subscription.brokenEvent
     * @see #valdario.Subscription.BrokenEventHandler
     * @see #valdario.Lib.option_async
     */
    public virtual void onBroken() {
    }

    /** <summary>Handles the closeEvent CloseEventHandler event.</summary>
     * <br/>
     * <br/>Called when the subscription is closed.
     * @param ce information about the activity that raised the event
     * @see #valdario.Subscription.closeEvent
     * @see #valdario.Subscription.CloseEventHandler
     * @see #valdario.Lib.option_async
     */
    public virtual void onClose(CloseEventArgs ce) {
    }

    /// <summary>
    /// Auto-disposal is cleared so a later idle notification cannot trigger Dispose.
    /// StopSubscribeClass is sent only while the connection runs or is being destroyed, and a
    /// failure is only logged.
    /// </summary>
    internal override void destroy() {
        apiTrace(true);
        try {
            Connection c = (Connection)parent;
            if (c.st == Status.running || c.destroying) {
                autoDispose = false;
                Error r = (Error)FT.StopSubscribeClass(c.conversationID, ec.id, subscriptionID);
                if (r != Error.OK) Lib.lib.ignoredError(r, "StopSubscribeClass");
            }
        } finally { apiTrace(false); }
    }

    /// <summary>
    /// Handles the start and stop replies under the status lock. Any other subscribeStatus throws
    /// InternalError.
    /// </summary>
    private void myFTSubscribeResProcExt(int conversationID, uint reqID,
        int result, FT.FTSubscribeResStruct res) {
        apiTrace(true);
        try {
            Lib.lib.activity();
            lock (SyncStatus) {
                Error r = (Error)result;
                switch (res.subscribeStatus) {
                default: throw new InternalError(this, "subscribeStatus is " + res.subscribeStatus);
                case FT.FTSubscribeStatusEnum.start:
                    // A start reply counts only while opening; after a close or dispose it is
                    // logged as ignored. On OK, the status and subscriptionID are set before
                    // openEvent, so handlers can call refreshEntity at once. On failure the status
                    // returns to init.
                    if (st == Status.opening) {
                        if (r == Error.OK) {
                            st = Status.running;
                            subscriptionID = res.subscriptionID;
                        } else st = Status.init;
                        OpenEventArgs oe = new OpenEventArgs(r, res);
                        Lib.lib.apiParams(oe);
                        openHandlers(this, oe);
                    } else ignoredEvent("openEvent");
                    break;
                case FT.FTSubscribeStatusEnum.stop:
                    // A stop reply is dropped only for a disposed subscription. From any other
                    // status, including opening, it returns the status to init and raises
                    // closeEvent, after which open may be called again.
                    if (st == Status.disposed) ignoredEvent("closeEvent");
                    else {
                        st = Status.init;
                        CloseEventArgs ce = new CloseEventArgs(r);
                        Lib.lib.apiParams(ce);
                        closeHandlers(this, ce);
                    }
                    break;
                }
            }
        } finally { apiTrace(false); }
    }

    /// <summary>
    /// Delivers entity, broken and idle notifications under the status lock. An unknown eventType
    /// throws InternalError.
    /// </summary>
    private void myFTNotifySubscribeResProcExt(int conversationID, uint reqID,
        FT.FTEventTypeEnum eventType, FT.FTNotifySubscribeResStruct res) {
        apiTrace(true);
        try {
            Lib.lib.activity();
            lock (SyncStatus) {
                switch (eventType) {
                default: throw new InternalError(this, "eventType is " + eventType);
                case FT.FTEventTypeEnum.classInstance:
                    if (st == Status.running) { // could happen out of order
                        // Entities count only while running. NotifyEventArgs throws InternalError
                        // on a class or length mismatch.
                        NotifyEventArgs ne = new NotifyEventArgs(res, ec);
                        Lib.lib.apiParams(ne);
                        if (Lib.lib.option_debugrun) Lib.lib.dnetTrace(TraceLevel.full, "Just before notify");
                        // Only the handler chain is timed. The shared stopwatch is started and
                        // stopped, its elapsed microseconds are fed to ntfy_min_max_avg_upd, and
                        // it is then reset for the next notification.
                        Lib.lib.Ntfyclbk_measurement.Start();
                        notifyHandlers(this, ne);
                        Lib.lib.Ntfyclbk_measurement.Stop();
                        Lib.lib.ntfy_min_max_avg_upd(Lib.lib.ElapsedMicroseconds(Lib.lib.Ntfyclbk_measurement));
                        Lib.lib.Ntfyclbk_measurement.Reset();
                        if (Lib.lib.option_debugrun) Lib.lib.dnetTrace(TraceLevel.full, "Just after notify");
                    } else ignoredEvent("notifyEvent");
                    break;
                case FT.FTEventTypeEnum.connectionBroken:
                    // A broken notification is acted on only while running. Unlike the other event
                    // types, it is not logged as ignored in any other status.
                    if (st == Status.running) {
                        st = Status.init; // no need to call stopSubscribeClass - connection broken anyway
                        brokenHandlers(this, EventArgs.Empty);
                    }
                    break;
                case FT.FTEventTypeEnum.classIdle:
                    if (st == Status.running) {
                        idleHandlers(this, EventArgs.Empty);
                        // The status is checked again after idleEvent, because a handler may have
                        // disposed or closed the subscription. Dispose runs only if the
                        // subscription is still running and auto-disposal is on.
                        if (st == Status.running && autoDispose) {
                            Lib.lib.dnetTrace(TraceLevel.full, "Idle received: calling Dispose on " + this);
                            Dispose();
                        }
                    } else ignoredEvent("idleEvent");
                    break;
                }
            }
        } finally { apiTrace(false); }
    }

    /// <summary>
    /// These forwarders are seeded into the handler chains, and the sender is always this
    /// subscription.
    /// </summary>
    private void myOnOpen(object subscription, OpenEventArgs oe) {
        Subscription s = (Subscription)subscription;
        s.onOpen(oe);
    }

    private void myOnNotify(object subscription, NotifyEventArgs ne) {
        Subscription s = (Subscription)subscription;
        s.onNotify(ne);
    }

    private void myOnIdle(object subscription, EventArgs e) {
        Subscription s = (Subscription)subscription;
        s.onIdle();
    }

    private void myOnBroken(object subscription, EventArgs e) {
        Subscription s = (Subscription)subscription;
        s.onBroken();
    }

    private void myOnClose(object subscription, CloseEventArgs ce) {
        Subscription s = (Subscription)subscription;
        s.onClose(ce);
    }
}

/** <summary>Identifies an entity time stamp.</summary>
 */
[Serializable]
public sealed class TimeStamp : IComparable {

    /** <summary>The timestamp in seconds.</summary> */
    public readonly uint seconds;
    /** <summary>The incremental counter.</summary> */
    public readonly uint counter;

    /** <summary>Creates a time stamp object.</summary> */
    public TimeStamp(uint s, uint c) { seconds = s; counter = c; }

    /// <summary>
    /// A null native timestamp gives 0.0.
    /// </summary>
    internal TimeStamp(FT.FTTimeStamp ftTimeStamp) {
        if (ftTimeStamp == null) { seconds = 0; counter = 0; }
        else {
            seconds = ftTimeStamp.timeStamp[0];
            counter = ftTimeStamp.timeStamp[1];
        }
    }

    /** <summary>Returns this time stamp's string representation.
     * @return the string representation of this time stamp
     */
    public override string ToString() {
        return seconds + "." + counter;
    }

    /** <summary>Compares this time stamp object with the specified argument to determine whether
     * this timestamp precedes, is the same as, or follows the other one.
     * @param anotherTimeStamp the other timestamp to compare;
     * must not be null and be a TimeStamp
     * @return -1, 0, or +1 if this time stamp object is earlier, equal, or later than anotherTimeStamp
     */
    public int CompareTo(object anotherTimeStamp) {
        if (anotherTimeStamp == null) throw new ArgumentException("is null", "anotherTimeStamp");
        // Only non-null TimeStamp objects compare, and anything else throws ArgumentException.
        // Equals, by contrast, returns false for such arguments.
        if (anotherTimeStamp.GetType() != typeof(TimeStamp)) throw new ArgumentException(
            "is not a TimeStamp", "anotherTimeStamp");
        TimeStamp t = (TimeStamp)anotherTimeStamp;
        // Seconds decide first and the counter breaks ties. Differences are taken as long so
        // unsigned values cannot wrap. Example: 5.1 against 5.3 gives -2, which is returned as -1.
        long d = seconds == t.seconds? (long)counter - t.counter: (long)seconds - t.seconds;
        return d < 0? -1: d > 0? 1: 0;
    }

    /** <summary>Indicates whether this time stamp is equal to the specified argument.
     * @param anotherTimeStamp the other timestamp
     * @return true if equal, false otherwise
     */
    public override bool Equals(object anotherTimeStamp) {
        // TimeStamp is sealed, so the as cast accepts only a TimeStamp. Null or any other type is
        // simply not equal.
        TimeStamp t = anotherTimeStamp as TimeStamp;
        if (t == null) return false;
        return this == t || seconds == t.seconds && counter == t.counter; 
    }

    /** <summary>Returns this time stamp's hashcode.
     * @return the hashcode of this time stamp
     */
    public override int GetHashCode() {
        // Equal time stamps give equal hashes; for example, 7.7 hashes to 0.
        return (int)seconds ^ (int)counter;
    }
}
}
