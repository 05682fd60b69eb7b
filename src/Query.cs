/*
 * Drives one query over a parent Connection through a status lifecycle. open moves it from init to
 * opening and issues the create request. The create callback then moves it to running on success
 * or back to init, and the destroy callback returns it to init. Notify and rows callbacks reach
 * handlers only while running, and every callback fires its handlers while holding SyncStatus.
 * Each handler chain starts with a private forwarder to the matching virtual on-method, so
 * subclasses can override those and outside code can add more handlers.
 */
using System;
using System.Runtime.InteropServices;


namespace valdario {
	public class Query: ConnectionActivity {
		#region Definitions

		/// <summary>
		/// The four callback delegates are created once and kept in fields, so the same objects
		/// stay reachable for as long as this Query is.
		/// </summary>
		private readonly FT.FTQueryDestroyProc qdp;
		private readonly FT.FTQueryCreateProc qcp;
		private readonly FT.FTQueryNotifyProc qnp;
		private readonly FT.FTQueryRowsProc qrp;

		/// <summary>
		/// Key from a successful create callback, used by queryRows and destroy.
		/// </summary>
		private uint queryKey;
		/// <summary>
		/// Set only by the create callback and cleared by destroy; gates queryRows.
		/// </summary>
		private bool qrAllowed;

		/// <summary>
		/// Shared by all Query instances. Each open takes the pre-increment value atomically, so
		/// with req_id at 1 the first request id is 1 and the counter becomes 2.
		/// </summary>
		private static uint req_id = 1;

		#endregion

		public Query( Connection connection ): base("Query",connection) {	// 'connection' may not be null
			apiTrace(true);
			try {
				qrAllowed=false;
				qdp = new FT.FTQueryDestroyProc(myFTQueryDestroyProc);
				qcp = new FT.FTQueryCreateProc(myFTQueryCreateProc);
				qnp = new FT.FTQueryNotifyProc(myFTQueryNotifyProc);
				qrp = new FT.FTQueryRowsProc(myFTQueryRowsProc);
				// Seeding each chain with a forwarder makes the virtual on-methods run before any
				// added handler, and the fields start non-null.
				openHandlers = new OpenEventHandler(myOnOpen);
				notifyHandlers = new NotifyEventHandler(myOnNotify);
				rowsHandlers = new RowsEventHandler(myOnRows);
				closeHandlers = new CloseEventHandler(myOnClose);
			}
			finally {
				apiTrace(false);
			}
		}

		#region Public stuff

		public virtual bool queryRowsAllowed { get {return qrAllowed;} }

		public virtual void open( uint queryID, Entity entity ) {	// when 'entity'!=null it sets the query range; throw exception when getting in trouble
			Error error;

			lock (this.SyncStatus) {
				internalName="queryID="+queryID + (entity==null ? "" : ",classID="+entity.ec.id);

				checkStatus(Status.init);
				parent.checkStatus(Status.running);

				// Setting opening before the request lets the create callback act only if the
				// status has not changed in between.
				st=Status.opening;

				if (entity==null)
					error = (Error)FT.QueryCreate( ((Connection)parent).conversationID,queryID,System.Threading.Interlocked.Increment(ref req_id) - 1,0,IntPtr.Zero,qcp,qnp );
				else {
					// The entity buffer is pinned so the address of element dataStart stays fixed
					// during the create call; the pin is released as soon as the call returns.
					GCHandle handle = GCHandle.Alloc(entity.data,GCHandleType.Pinned);
					IntPtr data = Marshal.UnsafeAddrOfPinnedArrayElement(entity.data,(int)entity.dataStart);
					try {
						error = (Error)FT.QueryCreate( ((Connection)parent).conversationID,queryID,System.Threading.Interlocked.Increment(ref req_id) - 1,entity.ec.id,data,qcp,qnp );
					}
					finally {
						handle.Free();
					}
				}
				// On failure the status goes back to init, so open can be called again.
				if (error!=Error.OK) {
					st=Status.init;
					throw new TorsaRiaException(this,error);
				}

			}
		}

		public virtual void open( uint queryID ) {	// open with no entity set as the query range
			open( queryID,null );
		}

		public virtual void queryRows( uint firstRow, uint rowNumber ) {	// throw exception when getting in trouble
			Error error;
			lock (this.SyncStatus) {
				checkStatus(Status.running);
				parent.checkStatus(Status.running);
				if (!qrAllowed) throw new TorsaRiaException(this,Error.invalidStatus,"queryRows not allowed for this query");
				
				error = (Error)FT.QueryRows( ((Connection)parent).conversationID,queryKey,0,firstRow,rowNumber,qrp );
				if (error!=Error.OK) throw new TorsaRiaException(this,error);
			}
		}

		#region Methods to be overriden by the users

		public virtual void onOpen( OpenEventArgs oe ) {}
		public virtual void onNotify( NotifyEventArgs ne ) {}
		public virtual void onRows( RowsEventArgs re ) {}
		public virtual void onClose( CloseEventArgs ce ) {}
		#endregion

		#endregion

		#region Event support

		#region Types of event arguments
		public class OpenEventArgs: TorsaRiaEventArgs {
			public readonly QueryOpen result;
			public readonly bool canComputeRowNumber;
			public readonly uint rowNumber;
			public readonly uint timeToLive;
			public readonly bool resultSetFollows;

			/// <summary>
			/// Integer flags from the result struct become bools by testing for non-zero.
			/// </summary>
			internal OpenEventArgs( FT.FTQueryCreateResStruct res ) {
				result = res.result;
				canComputeRowNumber = res.canComputeRowNumber!=0;
				rowNumber=res.rowNumber;
				timeToLive=res.timeToLive;
				resultSetFollows=res.resultSetFollows!=0;
			}
		}
		public class NotifyEventArgs: TorsaRiaEventArgs {
			public readonly uint rowNumber;
			public readonly uint classVersion;
			public readonly TimeStamp timeStamp;
			public readonly bool Delete;
			public readonly bool eoq;
			public readonly byte[] info;
			public readonly Entity entity;

			internal NotifyEventArgs( FT.FTQueryNotifyStruct res ) {
				rowNumber = res.rowNumber;
				classVersion = res.classVersion;
				timeStamp = new TimeStamp(res.timeStamp);
				Delete = res.Delete!=0;
				eoq=res.eoq!=0;
				// info is copied only when the size is positive and the pointer non-null;
				// otherwise it stays null.
				if (res.infoSize>0 && res.info!=IntPtr.Zero) {
					info = new byte[res.infoSize];
					Marshal.Copy( res.info,info,0,info.Length );
				}
				else
					info = null;

				entity = null;
				// An entity is built only for a non-zero class id, a non-null pointer and a class
				// the lookup resolves; ec.size bytes are copied into its data from index 0.
				if (res.classID!=0 && res.entity!=IntPtr.Zero) {
					EntityClass ec = EntityClass.getEntityClassForConstructor((uint)res.classID,"Query.NotifyEventArgs");
					if (ec!=null) {
						entity = new Entity(ec);
						Marshal.Copy(res.entity,entity.data,0,(int)ec.size);
					}
				}
			}
		}
		public class RowsEventArgs: TorsaRiaEventArgs {
			public readonly QueryRows result;

			internal RowsEventArgs( QueryRows res ) {
				result = res;
			}
		}
		public class CloseEventArgs: TorsaRiaEventArgs {
			public readonly QueryClose result;
			
			internal CloseEventArgs( QueryClose res ) {
				result = res;
			}
		}
		#endregion

		#region Types of event handlers

		public delegate void OpenEventHandler( object query, OpenEventArgs oe );
		public delegate void NotifyEventHandler( object query, NotifyEventArgs ne );
		public delegate void RowsEventHandler( object query, RowsEventArgs re );
		public delegate void CloseEventHandler( object query, CloseEventArgs ce );
		#endregion

		#region Declaration and (de-)registration of event handlers

		private OpenEventHandler openHandlers=null;
		public event OpenEventHandler openEvent {
			add {
				OpenEventHandler o,n;
				// Lock-free update: the new delegate is stored only if the field still holds the
				// value read, else the loop rereads and retries, so concurrent adds and removes
				// are not lost; the other three events use the same pattern.
				do {
					n = o = openHandlers;
					n = (OpenEventHandler)Delegate.Combine( o,value );
				} while ( System.Threading.Interlocked.CompareExchange( ref openHandlers,n,o )!=o );
			}
			remove {
				OpenEventHandler o,n;
				do {
					n = o = openHandlers;
					n = (OpenEventHandler)Delegate.Remove( o,value );
				} while ( System.Threading.Interlocked.CompareExchange( ref openHandlers,n,o )!=o );
			}
		}
		private NotifyEventHandler notifyHandlers=null;
		public event NotifyEventHandler notifyEvent {
			add {
				NotifyEventHandler o,n;
				do {
					n = o = notifyHandlers;
					n = (NotifyEventHandler)Delegate.Combine( o,value );
				} while ( System.Threading.Interlocked.CompareExchange( ref notifyHandlers,n,o )!=o );
			}
			remove {
				NotifyEventHandler o,n;
				do {
					n = o = notifyHandlers;
					n = (NotifyEventHandler)Delegate.Remove( o,value );
				} while ( System.Threading.Interlocked.CompareExchange( ref notifyHandlers,n,o )!=o );
			}
		}
		private RowsEventHandler rowsHandlers=null;
		public event RowsEventHandler rowsEvent {
			add {
				RowsEventHandler o,n;
				do {
					n = o = rowsHandlers;
					n = (RowsEventHandler)Delegate.Combine( o,value );
				} while ( System.Threading.Interlocked.CompareExchange( ref rowsHandlers,n,o )!=o );
			}
			remove {
				RowsEventHandler o,n;
				do {
					n = o = rowsHandlers;
					n = (RowsEventHandler)Delegate.Remove( o,value );
				} while ( System.Threading.Interlocked.CompareExchange( ref rowsHandlers,n,o )!=o );
			}
		}
		private CloseEventHandler closeHandlers=null;
		public event CloseEventHandler closeEvent {
			add {
				CloseEventHandler o,n;
				do {
					n = o = closeHandlers;
					n = (CloseEventHandler)Delegate.Combine( o,value );
				} while ( System.Threading.Interlocked.CompareExchange( ref closeHandlers,n,o )!=o );
			}
			remove {
				CloseEventHandler o,n;
				do {
					n = o = closeHandlers;
					n = (CloseEventHandler)Delegate.Remove( o,value );
				} while ( System.Threading.Interlocked.CompareExchange( ref closeHandlers,n,o )!=o );
			}
		}
		#endregion

		#endregion

		#region Local methods

		/// <summary>
		/// Clears qrAllowed first so queryRows is refused, then requests the destroy only while the
		/// connection is running or being destroyed. A failed request goes to ignoredError instead
		/// of being thrown; the close callback completes the transition.
		/// </summary>
		internal override void destroy() {
			apiTrace(true);
			try {
				qrAllowed=false;
				Connection c = (Connection)parent;
				if (c.st==Status.running || c.destroying) {
					Error error=(Error)FT.QueryDestroy( c.conversationID,queryKey,0,qdp );
					if (error!=Error.OK) Lib.lib.ignoredError(error,"QueryDestroy");
				}
			}
			finally {
				apiTrace(false);
			}
		}

		private void myFTQueryDestroyProc( int conversationID, uint reqID, uint queryKey, QueryClose res ) {
			apiTrace(true);
			try {
				Lib.lib.activity();
				lock (this.SyncStatus) {
					// After disposal the close is dropped. Otherwise the status returns to init
					// and the close handlers run with SyncStatus held. A handler re-entering this
					// object on the same thread can proceed, while other threads block until it
					// returns.
					if (st==Status.disposed) {
						ignoredEvent("closeEvent");
						return;
					}

					st=Status.init;
					CloseEventArgs ce = new CloseEventArgs(res);
					Lib.lib.apiParams(ce);
					closeHandlers( this,ce );
				}
			}
			finally {
				apiTrace(false);
			}
		}

		private void myFTQueryCreateProc( int conversationID, uint reqID, FT.FTQueryCreateResStruct res ) {
			apiTrace(true);
			try {
				Lib.lib.activity();
				lock (this.SyncStatus) {
					if (st==Status.opening) {	// it was not closed
						if (res.result==QueryOpen.OK) {
							queryKey = res.queryKey;
							// Rows can be requested only for a countable result with no following
							// result set: resultSetFollows 0 with canComputeRowNumber 1 gives
							// true, any non-zero resultSetFollows gives false.
							qrAllowed = (res.resultSetFollows==0 && res.canComputeRowNumber!=0);
							st=Status.running;
						}
						else
							st=Status.init;
						// The open event fires on success and failure alike; handlers read result
						// to tell them apart.
						OpenEventArgs oe = new OpenEventArgs(res);
						Lib.lib.apiParams(oe);
						openHandlers(this,oe);
					} else
						ignoredEvent("openEvent");
					}
			}
			finally {
				apiTrace(false);
			}
		}

		private void myFTQueryNotifyProc( int conversationID, FT.FTQueryNotifyStruct res ) {
			apiTrace(true);
			try {
				Lib.lib.activity();
				lock (this.SyncStatus) {
					// Notifications arriving before a successful open or after close go to
					// ignoredEvent instead of the handlers.
					if (st==Status.running) {
						NotifyEventArgs ne = new NotifyEventArgs(res);
						Lib.lib.apiParams(ne);
						notifyHandlers(this,ne);
					}
					else {
						ignoredEvent("notifyEvent");
						return;
					}
				}
			}
			finally {
				apiTrace(false);
			}
		}

		private void myFTQueryRowsProc( int conversationID, uint reqID, uint queryKey, QueryRows res ) {
			apiTrace(true);
			try {
				Lib.lib.activity();
				lock (this.SyncStatus) {
					if (st==Status.running) {
						RowsEventArgs re = new RowsEventArgs(res);
						Lib.lib.apiParams(re);
						rowsHandlers(this,re);
					} else {
						ignoredEvent("rowsEvent");
						return;
					}
				}
			}
			finally {
				apiTrace(false);
			}
		}
		#endregion

		#region Support of eventual event chaining
		/// <summary>
		/// Each forwarder casts the sender back to Query and calls its virtual method, so the
		/// sending instance's override runs.
		/// </summary>
		private void myOnOpen(object query,OpenEventArgs   oe ) {
			Query q = (Query) query;
			q.onOpen(oe);
		}
		private void myOnNotify(   object query,NotifyEventArgs ne ) {
			Query q = (Query) query;
			q.onNotify(ne);
		}
		private void myOnRows(     object query,RowsEventArgs   re ) {
			Query q = (Query) query;
			q.onRows(re);
		}
		private void myOnClose(    object query,CloseEventArgs  ce ) {
			Query q = (Query) query;
			q.onClose(ce);
		}
		#endregion

	}
}
