using System;
namespace valdario {
    /// <summary>
    /// Enables control over which requests and events are handled by a connection.
    /// </summary>
    public class Filter : ConnectionActivity {
        /// <summary>
        /// Returns the value before the increment, so the first request ID is 0. reqID is static,
        /// so all filters draw from one sequence, and it wraps after uint.MaxValue.
        /// </summary>
        private static uint ReqID { get { return System.Threading.Interlocked.Increment(ref reqID) - 1; } }
        /// <summary>
        /// Constructs a <c>Filter</c> within a parent <c>Connection</c> but does not open it.
        /// </summary>
        public Filter(Connection connection) : base("Filter", connection) {
            apiTrace(true);
            try {
                // The native callbacks are held in readonly fields so the delegates stay reachable
                // as long as this Filter does. A collected delegate passed to FT would leave FT
                // calling freed code.
                fcp = new FT.FTFilterCreateProc(myFTFilterCreateProc);
                fsp = new FT.FTFilterSetProc(myFTFilterSetProc);
                fdp = new FT.FTFilterDestroyProc(myFTFilterDestroyProc);
                // Each invocation list starts with a forwarder to the matching virtual onX method.
                // So the list is never null when a callback invokes it, and overrides see every
                // result.
                openHandlers = myOnOpen; setHandlers = myOnSet; closeHandlers = myOnClose;
            } finally {
                apiTrace(false);
            }
        }
        /// <summary>
        /// Opens this filter within parent <c>Connection</c> for given entity class and filter definition.
        /// </summary>
        /// <param name="entityClass">class by which to filter records to/from the CRTM.</param>
        /// <param name="type"> type of filter to open.</param>
        /// <param name="definition"><see langword="string" /> defining what to filter within this class, or zero-length string for all records in this class.</param>
        /// <exception cref="TorsaRiaException">Thrown if <c>entityClass</c> is <c>null</c>.</exception>
        public virtual void open(EntityClass entityClass, uint type, string definition) {
            // Rejected with noSuchEntityClass before any status is checked or changed.
            if (entityClass == null) throw new TorsaRiaException(this, Error.noSuchEntityClass, "null EntityClass");
            open(entityClass.id, type, definition);
        }
        /// <summary>
        /// Opens this filter within parent <c>Connection</c> for given entity class name and filter definition.
        /// </summary>
        /// <param name="className"><see langword="string" /> naming existing class by which to filter incoming records.</param>
        /// <param name="type"> type of filter to open.</param>
        /// <param name="definition"><see langword="string" /> defining what to filter within this class, or zero-length string for all records in this class.</param>
        /// <exception cref="TorsaRiaException">Thrown if <c>className</c> does not name an existing <c>EntityClass</c>.</exception>
        public virtual void open(string className, uint type, string definition) {
            // The name is resolved before the ID overload runs, so a failed lookup leaves status
            // untouched.
            open(EntityClass.getEntityClassChecked(0u, className).id, type, definition);
        }
        /// <summary>
        /// Opens this filter within parent <c>Connection</c> for given entity class ID and filter definition.
        /// </summary>
        /// <param name="classID">unique identifier of the existing class by which to filter incoming records.</param>
        /// <param name="type">type of filter to open.</param>
        /// <param name="definition"><see langword="string" /> defining what to filter within this class, or zero-length string for all records in this class.</param>
        public virtual void open(uint classID, uint type, string definition) {
            Error res;
            lock (SyncStatus) {
                // Recorded before the status checks, so it is set even when one of them throws.
                internalName = "classID=" + classID + ",type=" + type + ",definition=" + definition;
                // Only an init filter under a running connection may open. Status then moves to
                // opening, the only state in which the create callback accepts a result.
                checkStatus(Status.init);
                parent.checkStatus(Status.running);
                st = Status.opening;
                // null is treated as an empty definition. It is sent as length 0 with a null
                // pointer, which the docs describe as all records of the class.
                if (definition == null) definition = "";
                // The return code only says whether the request was issued. The outcome arrives
                // later through fcp and raises openEvent.
                if (definition.Length == 0) res = (Error)FT.FilterCreate(((Connection)parent).conversationID, ReqID, classID, type, 0, IntPtr.Zero, fcp);
                else {
                    byte[] defn = Lib.lib.enc.GetBytes(definition);
                    // The bytes are pinned so the GC cannot move them while FT reads them. The pin
                    // is released as soon as the call returns, even when it throws.
                    System.Runtime.InteropServices.GCHandle gch = System.Runtime.InteropServices.GCHandle.Alloc(defn, System.Runtime.InteropServices.GCHandleType.Pinned);
                    IntPtr defnPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(defn, 0);
                    try {
                        res = (Error)FT.FilterCreate(((Connection)parent).conversationID, ReqID, classID, type, (uint)defn.Length, defnPtr, fcp);
                    } finally {
                        gch.Free();
                    }
                }
                // A synchronous failure returns the filter to init, so open can be called again.
                if (res != Error.OK) {
                    st = Status.init;
                    throw new TorsaRiaException(this, res);
                }
            }
        }
        /// <summary>
        /// Sets this filter's definition within the parent connection.
        /// </summary>
        /// <param name="definition">Replacement <see langword="string" /> which defines what to filter within this class, or zero-length string for all records in this class.</param>
        public virtual void set(string definition) {
            Error res;
            lock (SyncStatus) {
                // set needs an opened filter, because filterID only holds the native ID after a
                // successful create callback.
                checkStatus(Status.running);
                parent.checkStatus(Status.running);
                if (definition == null) definition = "";
                if (definition.Length == 0) res = (Error)FT.FilterSet(((Connection)parent).conversationID, filterID, 0, 0, IntPtr.Zero, fsp);
                else {
                    byte[] defn = Lib.lib.enc.GetBytes(definition);
                    System.Runtime.InteropServices.GCHandle gch = System.Runtime.InteropServices.GCHandle.Alloc(defn, System.Runtime.InteropServices.GCHandleType.Pinned);
                    IntPtr defnPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(defn, 0);
                    try {
                        res = (Error)FT.FilterSet(((Connection)parent).conversationID, filterID, 0, (uint)defn.Length, defnPtr, fsp);
                    } finally {
                        gch.Free();
                    }
                }
                // A failed set throws without changing status.
                if (res != Error.OK)
                    throw new TorsaRiaException(this, res);
            }
        }

        /// <summary>
        /// Defines the arguments for FT.<see cref="valdario.Filter.openEvent"/>.
        /// </summary>
        public class OpenEventArgs : TorsaRiaEventArgs {
            /// <summary>Returns result of opening this <c>Filter</c>.</summary>
            public readonly FilterOpen result;
            internal OpenEventArgs(FilterOpen filret) { result = filret; }
        }
        /// <summary>
        /// Enables<see langword="delegates"/> to be dynamically attached to <c>openEvent</c>.
        /// </summary>
        public delegate void OpenEventHandler(object filter, OpenEventArgs oe);
        /// <summary>Occurs when <c>Filter</c> has been attempted to be opened.</summary>
        /// Each time this event occurs it invokes any associated <see langword="delegate" /> (or in the unlikely case that there are multiple <see langword="delegates" /> associated, each of them).
        /// \sa open(uint, uint, string)
        public event OpenEventHandler openEvent {
            // Handlers are added and removed under SyncStatus, the same lock the callbacks hold
            // while invoking the list.
            add { lock (SyncStatus) { openHandlers = (OpenEventHandler)Delegate.Combine(openHandlers, value); } }
            remove { lock (SyncStatus) openHandlers = (OpenEventHandler)Delegate.Remove(openHandlers, value); }
        }
        /// <summary>
        /// Override this <c>method</c> to service <see cref = "TorsaRia::Filter::openEvent"/> notifications for this <c>Filter</c>.
        /// </summary>
        /// <param name="oe">Receive information about opening result.</param>
        /// <remarks>Overrides must return shortly to avoid blocking the TorsaRia event thread.
        public virtual void onOpen(OpenEventArgs oe) { }

        /// <summary>
        /// Defines the arguments for FT.<see cref="valdario.Filter.setEvent"/>.
        /// </summary>
        public class SetEventArgs : TorsaRiaEventArgs {
            /// <summary>Returns result of setting this <c>Filter</c>.</summary>
            public readonly FilterSet result;
            internal SetEventArgs(FilterSet filret) { result = filret; }
        }
        /// <summary>
        /// Enables <see langword="delegates" /> to be dynamically attached to <see cref="valdario.Filter.setEvent"/>.
        /// </summary>
        public delegate void SetEventHandler(object filter, SetEventArgs se);
        /// <summary>Occurs when <c>Filter</c> has been attempted to be set.</summary>
        /// Each time this event occurs it invokes any associated <see langword="delegate" /> (or in the unlikely case that there are multiple <see langword="delegates" /> associated, each of them).
        /// \sa set(string)
        public event SetEventHandler setEvent {
            add { lock (SyncStatus) { setHandlers = (SetEventHandler)Delegate.Combine(setHandlers, value); } }
            remove { lock (SyncStatus) setHandlers = (SetEventHandler)Delegate.Remove(setHandlers, value); }
        }
        /// <summary>
        /// Override this <c>method</c> to service <see cref = "TorsaRia::Filter::setEvent"/> notifications for this <c>Filter</c>.
        /// </summary>
        /// <param name="se">Receive information about setting result.</param>
        /// <remarks>Overrides must return shortly to avoid blocking the TorsaRia event thread.
        public virtual void onSet(SetEventArgs se) { }

        /// <summary>
        /// Defines the arguments for FT.<see cref="valdario.Filter.closeEvent"/>.
        /// </summary>
        public class CloseEventArgs : TorsaRiaEventArgs {
            /// <summary>Returns result of closing this <c>Filter</c>.</summary>
            public readonly FilterClose result;
            internal CloseEventArgs(FilterClose filret) { result = filret; }
        }
        /// <summary>
        /// Enables<see langword="delegates" /> to be dynamically attached to <c>closeEvent</c>.
        /// </summary>
        public delegate void CloseEventHandler(object filter, CloseEventArgs ce);
        /// <summary>Occurs when <c>Filter</c> has been closed.</summary>
        /// Each time this event occurs it invokes any associated <see langword="delegate" /> (or in the unlikely case that there are multiple <see langword="delegates" /> associated, each of them).
        public event CloseEventHandler closeEvent {
            add { lock (SyncStatus) { closeHandlers = (CloseEventHandler)Delegate.Combine(closeHandlers, value); } }
            remove { lock (SyncStatus) closeHandlers = (CloseEventHandler)Delegate.Remove(closeHandlers, value); }
        }
        /// <summary>
        /// Override this <c>method</c> to service <c>Filter</c> close result notifications.
        /// </summary>
        /// <param name="ce">Receive information about closing result.</param>
        /// <remarks>Overrides must return shortly to avoid blocking the TorsaRia event thread.
        public virtual void onClose(CloseEventArgs ce) { }

        /// <summary>
        /// FT is asked to destroy the filter only while the parent is running or itself being
        /// destroyed. Otherwise no request is made here and no closeEvent follows from it. Errors
        /// are logged, not thrown, as this path runs during disposal.
        /// </summary>
        internal override void destroy() {
            apiTrace(true);
            try {
                Connection conn = (Connection)parent;
                if (conn.st == Status.running || conn.destroying) {
                    Error res = (Error)FT.FilterDestroy(conn.conversationID, filterID, 0, fdp);
                    if (res != Error.OK) Lib.lib.ignoredError(res, "FTFilterDestroy");
                }
	        } finally {
                apiTrace(false);
            }
        }
        /// <summary>
        /// The sender is this Filter, so the forwarders reach any override of onOpen, onSet and
        /// onClose.
        /// </summary>
        private void myOnOpen(object filter, OpenEventArgs oe) { Filter f = (Filter)filter; f.onOpen(oe); }
        private void myOnSet(object filter, SetEventArgs se) { Filter f = (Filter)filter; f.onSet(se); }
        private void myOnClose(object filter, CloseEventArgs ce) { Filter f = (Filter)filter; f.onClose(ce); }

        /// <summary>
        /// Results are applied only while opening; a late or repeated result is logged and dropped.
        /// Handlers run inside SyncStatus, so a slow handler blocks other threads calling open or
        /// set on this filter.
        /// </summary>
        private void myFTFilterCreateProc(int conversationID, uint reqID, int fID, FilterOpen res) {
            apiTrace(true);
            try {
                Lib.lib.activity();
                lock (SyncStatus) {
                    if (st == Status.opening) {
                        if (res == FilterOpen.OK) {
                            // On success the native ID is kept for set and destroy. On failure the
                            // filter returns to init and can be reopened.
                            st = Status.running;
                            filterID = (uint)fID;
                        } else
                            st = Status.init;
                        OpenEventArgs oe = new OpenEventArgs(res);
                        Lib.lib.apiParams(oe);
                        openHandlers(this, oe);
                    } else ignoredEvent("openEvent");
                }
            } finally {
                apiTrace(false);
            }
        }
        private void myFTFilterSetProc(int conversationID, uint reqID, int filterID, FilterSet res) {
            apiTrace(true);
            try {
                Lib.lib.activity();
                lock (SyncStatus) {
                    // Set results are passed on only while running; in any other state they are
                    // logged and dropped.
                    if (st == Status.running) {
                        SetEventArgs se = new SetEventArgs(res);
                        Lib.lib.apiParams(se);
                        setHandlers(this, se);
                    } else ignoredEvent("setEvent");
                }
            } finally {
                apiTrace(false);
            }
        }
        private void myFTFilterDestroyProc(int conversationID, uint reqID, int filterID, FilterClose res) {
            apiTrace(true);
            try {
                Lib.lib.activity();
                lock (SyncStatus) {
                    // Any state except disposed returns to init and raises closeEvent, so a closed
                    // filter can be opened again.
                    if (st == Status.disposed) ignoredEvent("closeEvent");
                    else {
                        st = Status.init;
                        CloseEventArgs ce = new CloseEventArgs(res);
                        Lib.lib.apiParams(ce);
                        closeHandlers(this, ce);
                    }
                }
            } finally {
                apiTrace(false);
            }
        }

        internal uint filterID; // Internal identifier of filter associated with this .NET Filter object.
        /// <summary>
        /// Shared by every Filter, and read and advanced only through ReqID.
        /// </summary>
        static internal uint reqID = 0;
        private readonly FT.FTFilterCreateProc fcp;
        private readonly FT.FTFilterSetProc fsp;
        private readonly FT.FTFilterDestroyProc fdp;
        private OpenEventHandler openHandlers;		// Invocation list of delegates to be invoked when openEvent occurs.
        private SetEventHandler setHandlers;		// Invocation list of delegates to be invoked when setEvent occurs.
        private CloseEventHandler closeHandlers;	// Invocation list of delegates to be invoked when closeEvent occurs.
    }
}
