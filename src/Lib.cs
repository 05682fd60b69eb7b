#define DEBUG

using System;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace valdario
{
	/// <summary>
	/// Process-wide singleton that opens, runs and shuts down the FT library. Its status goes from
	/// init, to opening after open, to running after start. Entity class libraries can only be
	/// loaded while opening.
	/// </summary>
	public sealed class Lib : Disposable
	{
		/// <summary>
		/// This class can be accessed from any thread,
		/// anyway, only supposed to be created once,
		/// so we use static instantiation in order to be thread-safe.
		/// </summary>
		/// <remarks>
		/// <para> We do not want to use "new" or "open" from outside. </para>
		///	<para> In order to explicitly control Lib lifecycle    </para>
		/// </remarks>
		public static readonly Lib lib = new Lib();

		/// <summary>
		/// timeout used by both internalSleep
		/// FT.selectExt used by the selfwaking capability of the internalThread.
		/// </summary>
		/// <remarks>
		/// The default is 1000 Millisec.
		/// </remarks>
		private const uint sleepDef = 1000;
		/// <summary>
		/// These four fields always describe the same timeout and are updated together by
		/// millisecondsTimeout. The defaults are 1000 ms: 1 s plus 0 us, or 1,000,000 us in total.
		/// </summary>
		private uint sleep       = sleepDef;
		private uint sleepSec    = 1;
		private uint sleepUSec   = 0;
		private uint sleepUSecTot= (1000 * 1000) * 1;
	 	public System.Diagnostics.Stopwatch Txclbk_measurement {
			get { return txclbk_measurement; }
			set { txclbk_measurement = value; }
		}

		 
		public System.Diagnostics.Stopwatch Ntfyclbk_measurement { 
			get { return ntfyclbk_measurement; }
			set { ntfyclbk_measurement = value; }
		}

		private const string libLogFile = "dnet";
		/// <summary>
		/// Locker serializing the calls to Select.
		/// </summary>
		internal readonly Object SyncSelect = new Object();

		internal Encoding enc = Encoding.GetEncoding("iso-8859-15");

		private bool dnet = false;
		internal bool dnetInOut = false;
		internal bool dnetEventArgs = false;

		// Select data structure
		private int		 convCounter;
		private int		 convCounterSaved;
		private bool	 singleThread;
		private readonly Thread thread;
		private IList	 id;
		private IList	 od;
		private readonly FT.FTConversationProc cp;
		private readonly FT.FTConversationSocketProc csp;

		internal DateTime activityLast = DateTime.Now;
		private TimeSpan inactivity  = TimeSpan.MaxValue; 

		private volatile bool stopIfNoDesc = true;

		// Tracing indent
		private int spaces = 0;

		private bool setTraceModeCalled = false;

		private readonly Regex regex = new Regex("^.*$", RegexOptions.Multiline | RegexOptions.Compiled);

		internal readonly char[] eol = new char[] {'\n', '\r', '\u0085', '\u2028', '\u2029'};

		public delegate void CommunicationIdleHandler( object lib );
		public delegate void CommunicationExceptionHandler( object lib );

		internal bool option_debugrun = false;

		private Stopwatch trun_last_minute = new Stopwatch();
		private Stopwatch trun_measurement = new Stopwatch();
		private Stopwatch txclbk_measurement = new Stopwatch();
		private Stopwatch ntfyclbk_measurement = new Stopwatch();
		private long ttot = 0;
		private long tmin = long.MaxValue;
		private long tmax = 0;
		private long tavg = 0;
		private long tnum = 0;
		private DateTime tmax_time = DateTime.Now;
		private long txclbk_tot = 0;
		private long txclbk_min = long.MaxValue;
		private long txclbk_max = 0;
		private long txclbk_avg = 0;
		private long txclbk_num = 0;
		private DateTime txclbk_max_time = DateTime.Now;
		private long ntfyclbk_tot = 0;
		private long ntfyclbk_min = long.MaxValue;
		private long ntfyclbk_max = 0;
		private long ntfyclbk_avg = 0;
		private long ntfyclbk_num = 0;
		private DateTime ntfyclbk_max_time = DateTime.Now;

		private Lib():base(typeof(Lib).Name)
		{
			// Hack to have FT lib synchronized as us
			FT.SyncFT = this.SyncStatus;
			// per legacy
			singleThread = false; 
		 	// The thread is only created here. start launches it, and only in multipleThreads
		 	// mode. As a foreground thread it keeps the process alive while it runs.
		 	thread = new Thread(this.threadStart);
		 	thread.IsBackground = false;
		 	thread.Name = typeof(Lib).Namespace + ".InternalThread";

			// Held in readonly fields so the delegates handed to FT stay reachable for the life of
			// the singleton.
			cp = new FT.FTConversationProc(myFTConversationProc);
			csp = new FT.FTConversationSocketProc(myFTConversationSocketProc);
			// Even if initial level is no middle,
			// (since no Lib intance can be accessible)
			// we anticipate middle messaging to have it ready
			FT.SetTraceMiddle(libLogFile, 0);
			
			GC.SuppressFinalize(this);
			// Falls back from iso-8859-15 to iso-8859-1, and finally to ASCII, when a code page is
			// not supported on this platform.
			try
         {
            enc = Encoding.GetEncoding("iso-8859-15");
         }
			catch (NotSupportedException)
         {
				try
            {
					enc = Encoding.GetEncoding("iso-8859-1");
				}
				catch (NotSupportedException)
            {
					enc = new ASCIIEncoding();
				}
			}
      }

		/// <summary>
		/// Encoding used for converting strings from unicode
		/// to {8-bit per Byte} format and viceversa.
		/// </summary>
		/// <remarks>
		/// The class attempts to set the encoding as iso-8859-15.
		/// If that codepage is not supported
		/// the class would try to use iso-8859-1 or ASCII as a last resort.
		/// </remarks>
		public Encoding encoding
      {
			get 
         {
				return enc;
			}
			set
         {
				// Null is rejected so string conversion always has an encoding.
				if(value == null)
					throw new TorsaRiaException(this, Error.invalidArgument, "null value");
				enc = value;
			}
		}

		/// <summary>
		/// Version of the library, its build date and the version of the SolriVik in use.
		/// </summary>
		public string version
      {
			get
         {
				Version v=Assembly.GetAssembly(GetType()).GetName().Version;
				return(v.ToString(4)
					+ " - (build on 27/06/2017 d2, using SolriVik " + FT.GetLibraryVersion() + ")");
          }
      }

		/// <summary>
		/// Blocking timeout for the internalThread in milliseconds.
		/// </summary>
		/// <remarks>
		/// The default is 1000 milliseconds.
		/// </remarks>
		public uint millisecondsTimeout
      {
			get
         {
				return sleep;
			}
			set
         {
				// The total in microseconds must fit in Int32, so the largest accepted value is
				// 2,147,483 ms. Example: 2500 ms gives sleepSec 2, sleepUSec 500,000 and
				// sleepUSecTot 2,500,000.
				if((ulong)value * 1000 > Int32.MaxValue)
					throw new TorsaRiaException(this, Error.invalidArgument, "millisecondsTimeout " + value + " too large");
				sleep     = value;
				sleepSec  = sleep / sleepDef;
				sleepUSec = sleepDef * (sleep % sleepDef);
				sleepUSecTot = sleepDef * sleep;
			}
		}

		public bool stopIfNoConnections
		  {
			get { return stopIfNoDesc; }
			// Read by the internal thread when Select finds no descriptors. It is volatile, so a
			// change is seen without taking a lock.
			set { stopIfNoDesc = value; }
		}

		/// <summary>
		/// Compared with the time since the last callback after each FT.Run. TimeSpan.MaxValue
		/// keeps the thread from ever stopping for inactivity.
		/// </summary>
		public TimeSpan maxInactivityInterval
      {
			get
         {
				return inactivity;
			}
			set
         {
				inactivity = value;
			}
		}

		public event CommunicationIdleHandler CommunicationIdleEvent;
		public event CommunicationExceptionHandler CommunicationExceptionEvent;

		// This is just a forwarder. We want to have this interface to have all methods
		// equally exposed
		public void setTraceMode(bool traceOn, TraceLevel traceLevel, TraceOptions traceOptions, bool writeFile, int oldLogs, int flushLines)
      {
			lock (SyncStatus)
         {
				// Avoid middle reset if true,
				// but inhibit middle if dnet is false
				dnet 		    = dnet 		    || (traceOptions & TraceOptions.valdario) != 0;
				dnetInOut       = dnetInOut     || (traceOptions & TraceOptions.valdarioInOut) != 0;
				dnetEventArgs   = dnetEventArgs || (traceOptions & TraceOptions.valdarioEventArgs) != 0;
				
				// InOut and EventArgs tracing depend on dnet, and with dnet off both are forced
				// off. Because the flags are OR'ed in, a later call can switch them on but never
				// off.
				dnetInOut       = dnet ? dnetInOut : false;
				dnetEventArgs   = dnet ? dnetEventArgs : false;
		      	FT.SetTraceMiddle(libLogFile, dnet ? 1 : 0);
         
            // The library's own trace flags are stripped, so FT only receives its own option bits.
            traceOptions &= ~(TraceOptions.valdario | TraceOptions.valdarioInOut | TraceOptions.valdarioEventArgs);
				FT.SetTraceMode(null, traceLevel, (int)traceOptions, writeFile?1:0, oldLogs, flushLines);
				
				// The start banner is written only on the first call.
				if(!setTraceModeCalled)
            {
					setTraceModeCalled = true;
 					trace(TraceLevel.normal, "----------------------------");
					dnetTrace(TraceLevel.normal, "Start " + typeof(Lib).Namespace + " version " + version);
				}
			}
		}

		
		/// <summary>
		/// message must not be null. Multi-line text is traced as one record per match of the
		/// multiline pattern. Passing the text as the argument of "%s" keeps it from being read as
		/// a format string.
		/// </summary>
		public void trace(TraceLevel traceLevel, string message)
      {
			if (message.IndexOfAny(eol) < 0) 
         {
				FT.TraceAppl(traceLevel, "%s", message);
         }
			else
         {
				MatchCollection ms = regex.Matches( message );
				foreach( Match m  in  ms )
            {
					FT.TraceAppl(traceLevel, "%s", m.Value);
				}
			}
		}

		// Public.
		/// <summary>
		/// Accepts a single parameter threadingMode.
		/// </summary>
		/// <remarks>
		/// threadingMode can be multipleThreads
		/// or singleThreadSafe.
		/// In the first case an internal thread is
		/// created to call Run continously whenever
		/// there's something to be served.
		/// In the latter case it is necessary to manually
		/// control when Run is called by using step function.
		/// In both modes requests to TorsaRia are
		/// always thread safe.
		///
		/// You may use an another threadingMode singleThread,
		/// but it would be changed internally to
		/// singleThreadSafe so you don't need to worry
		/// about FT dll not beiing thread safe.
		/// </remarks>
		public void open(ThreadingMode threadingMode)
      {
			// Only valid in init. singleThread is served as singleThreadSafe, so FT is always
			// driven under this object's locks. Any mode other than the three listed throws.
			lock (SyncStatus)
         {
				internalName = "threadingMode="+threadingMode;
				checkStatus(Status.init);

				switch (threadingMode)
            {
					default:
						throw new TorsaRiaException(this, Error.invalidArgument, "not able to handle threadingMode " + threadingMode);
					case ThreadingMode.singleThread:
						dnetTrace(TraceLevel.warning, ThreadingMode.singleThread + " implemented as " + ThreadingMode.singleThreadSafe);
						threadingMode = ThreadingMode.singleThreadSafe;
						break;
					case ThreadingMode.singleThreadSafe: break;
					case ThreadingMode.multipleThreads:  break;
				}
				// Every mode except multipleThreads is driven by the caller through step.
				singleThread = threadingMode != ThreadingMode.multipleThreads;
				
				Error err = (Error)FT.InitExt(null, IntPtr.Zero);
				if(err != Error.OK)
					throw new TorsaRiaException(this, err);
				
				ParseDNetInitFile();
				
				//API may be called before setTraceMode
				if(FT.GetTraceMiddle() != 0)
            {
					// If middle tracing is already on at FT level, all library trace flags are
					// turned on.
					dnet = true;
					dnetInOut =true;
					dnetEventArgs = true;
				}
				
				// Status moves to opening before loadGidpPartial, and a failure there does not
				// undo it.
				st = Status.opening;
				loadGidpPartial();
      	}
      }

		// Return the version of the loaded library
		// Throw an exception if error
		public string loadEntityClasses(string path, string libraryName)
      {
			lock (SyncStatus)
         {
				// Entity class libraries load only between open and start.
				checkStatus(Status.opening);
				
				string version = "Unknow Version";
				Error err = (Error)FT.ExtendClassByLibrary(path, libraryName, ref version);
				if(err != Error.OK)
					throw new TorsaRiaException(this, err);
				dnetTrace(TraceLevel.normal, "market library " + libraryName + " loaded");

				return version;
			}
		}

		// Could be named execute()
		public void start()
      {
			lock (SyncStatus)
         {
				checkStatus(Status.opening);
				
				Error err = (Error)FT.Start();
				if(err != Error.OK)
					throw new TorsaRiaException(this, err);
				
				st = Status.running;
				// In single-thread modes no thread runs, and the caller must drive FT through
				// step.
				if(!singleThread) thread.Start();
			}
		}
		
		// Description
		// Return non-blocking, microseconds specify timeout
		public void Select(IList iDescriptors, IList oDescriptors, IList eDescriptors, uint microSeconds)
      {
			Select(iDescriptors, oDescriptors, eDescriptors, microSeconds, false);
		}

		// Possible exception deliberately not handled:
		// TorsaRiaException.this.st != Lib.Status.running
 		private int retrieveDescriptors(IList iDescriptors, IList oDescriptors, IList eDescriptors)
      {
			int n;
			lock (SyncStatus)
         {
				checkStatus(Status.running);
				convCounter = 0;
				id = iDescriptors;
				od = oDescriptors;
            if (iDescriptors != null) iDescriptors.Clear();
				if (oDescriptors != null) oDescriptors.Clear();
				if (eDescriptors != null) eDescriptors.Clear();
				n  = FT.EnumConversationSocket( csp );
				if(n<0) 
					ignoredError((Error)n, "FTEnumConversation");
				id = null;
				od = null;
			}
			return convCounter;
		}

		public void step()
      {
			lock (SyncStatus)
         {
				checkStatus(Status.running);
				if(!singleThread)
					throw new TorsaRiaException(this, Error.invalidStatus, "step is not allowed with " + ThreadingMode.multipleThreads);
				
				// One FT.Run pass on the caller's thread. In multipleThreads mode the internal
				// thread makes these calls instead.
				Error err = (Error)FT.Run();
				if(err != Error.OK)
					throw new TorsaRiaException(this, err);
         }
		}

		internal override void destroy()
      {
			apiTrace(true); // enter
			try
         {
				// Children are disposed before FT.Shutdown, so nothing depending on this object
				// outlives the library. A snapshot is iterated because the set may change while
				// they are disposed.
				closeAsDispose();

				// be sure no dependency from this object is left
				lock(Disposable.setOfObjects.SyncRoot)
            {
					ArrayList plist = new ArrayList(Disposable.setOfObjects);
					foreach(Disposable d in plist)
                  {
						if(d.parent == this) d.Dispose();
                  }
				}
				// no dependency from lib:

				Error err = (Error)FT.Shutdown();
				if(err != Error.OK)
					ignoredError(err, "FTShutdown");
			}
			finally
         {
				apiTrace(false); // exit
         }
		}

		/// <summary>
		/// To be called when dispatching a callback
		/// </summary>
		internal void activity()
      {
			// Read by the internal thread's inactivity check.
			lock (SyncStatus)
         {
				activityLast = DateTime.Now;
			}
		}

		// dnet libs trace.
		internal void apiParams(EventArgs e)
      {
			if(dnetEventArgs) dnetTrace(TraceLevel.full, e.ToString());
		}
		
		// Description
		// Tracing of method entry and exit:
		// the caller is retrieved from the stack trace.
		internal void apiTrace(bool enter, Object obj = null, bool directCall = false)
      {
			if(dnetInOut)
         {
				// Frame 1 is the method that called apiTrace.
				StackFrame sf = new StackFrame(1);
				MethodBase mb = sf.GetMethod();
				Type t = mb.DeclaringType;
				dnetTracePrivate(TraceLevel.normal, t.FullName + "." + mb.Name + " on " + obj, enter ? +1 : -1);
			}
		}
		
		internal void ignoredError(Error e, String ftFunction)
      {
			dnetTrace(TraceLevel.warning, "ignored " + e + " error returned by " + ftFunction);
		}
		
		internal void dnetTrace(TraceLevel traceLevel, string message)
      {
			if(dnet)
				dnetTracePrivate(traceLevel, message, 0);
		}
		
		internal static readonly string NewLine = Environment.NewLine;

		private string indent(uint offset)
      {
			String i = "";
			for(int x = 0; x < offset; x++)
				i += "    ";
			return i;
		}

		/// <summary>
		/// Example with offset 0 and a header. Single-line gives "T[a=1,b=2]". Multi-line gives T,
		/// then "a = 1" and "b = 2" on their own lines, indented one level. A null obj yields only
		/// the indent.
		/// </summary>
		internal string ToString(IDump obj, bool singleLine, bool withHeader, uint offset)
      {
			String e = indent(offset);
			String l = singleLine ? "," : NewLine + indent(withHeader ? offset+1 : offset); // Line Break Separator (LB_SEP)
			String a = singleLine ? "=" : " = "; // Assignment

			if(obj != null)
         {
				Type ftt = obj.GetType();

            if (withHeader)
               e += ftt.ToString();

				e += singleLine ? "[" : withHeader ? l : "";

				FieldInfo[] ffi = ftt.GetFields(BindingFlags.Instance | BindingFlags.Public );
				if(ffi != null)
					for(int x = 0; x < ffi.Length; x++)
               {
						Object v = ffi[x].GetValue(obj);
						String k = ffi[x].Name;
						if(x > 0) e +=  l;
						e += k + a + (v==null ? "NULL":v.ToString());
					}
				if(singleLine) e += "]";
			}
			return e;
		}

		/// <summary>
		/// Entry lines get "--&gt; " and then deepen the nesting. Exit lines first undo it and then
		/// get "&lt;-- ", so a matching pair lines up. indent 0 returns message unchanged.
		/// </summary>
		private string indentSpaces(String message, int indent)
      {
			String i = indent == 0 ? "" : indent > 0 ? "--> " : "<-- ";
			if(indent<0) spaces--;
			for(int x = 0; x < spaces; x++)
				i += "    ";

			if(indent > 0) spaces++;
			if(indent == 0)
				return message;
			else
				return i + message;
		}

		private void dnetTracePrivate(TraceLevel traceLevel, string message, int indent)
      {
			if(message == null) message = "";

			// Serialization is useful for example to have ~idle~ logs readable
			lock (SyncStatus)
         {
				// dnet = false and traceLevel == error is a special case:
				// middle tracing is enabled just for this message
				var autoMiddle = !dnet && traceLevel == TraceLevel.error;
				if(autoMiddle)
            {
					FT.SetTraceMiddle(libLogFile, 1);
				}

				if(message.IndexOfAny(eol) < 0)
            {
					String m = indentSpaces(message, indent);
					FT.TraceMiddle(traceLevel, "%s", m);
				}
            else
            {
					MatchCollection matches = regex.Matches( message );
					foreach( Match m in  matches )
               {
						String l = indentSpaces(m.Value, indent);
						FT.TraceMiddle(traceLevel, "%s", l);
					}
            }
				if(autoMiddle)
					FT.SetTraceMiddle(libLogFile, 0);
         }
		}

		/// <summary>
		/// Same contract as myFTConversationSocketProc, but this one looks up the socket itself.
		/// </summary>
		private void myFTConversationProc( int conversationID, int isWritePending )
      {
			int n;
			lock (SyncStatus)
         {
				if(id != null || od != null)
            {
					n = FT.GetConversationSocket(conversationID);
					if(n<0)
						ignoredError((Error)n, "FTGetConversationSocket");
					else
                  {
						convCounter++;
						if(id != null) id.Add((UInt32)n);
						if(isWritePending!=0 && od != null) od.Add((UInt32)n);
					}
				}
            else 
					convCounter++;
			}
		}
		
		/// <summary>
		/// During retrieveDescriptors each socket joins the input list, and joins the output list
		/// only when a write is pending. A negative socket is logged and not counted. Outside that
		/// window each call just counts.
		/// </summary>
		private void myFTConversationSocketProc(int conversationID, int isWritePending, int socket)
      {
			lock (SyncStatus)
         {
				if(id != null || od != null)
            {
					if(socket<0)
						ignoredError((Error)socket, "FTGetConversationSocket");
					else
                  {
						convCounter++;
			     		if(id != null) id.Add((UInt32)socket);
						if(isWritePending!=0 && od != null) od.Add((UInt32)socket);
					}
				}
            else 
					convCounter++;
			}
		}
		
		// Library standard timed waiting
		private void internalSleep(uint milliseconds)
      {
			try
         {
				Thread.Sleep((Int32)milliseconds);
			}
			catch(Exception e)
         {
				dnetTrace( TraceLevel.warning, "during Sleep ignored exception: " + e.Message);
			}
      }
		
		// Description
		// Activate in reading: you would better set up sockets in O_NONBLOCK mode
		// Activate in writing:  Because of the library implementation attribute RD_WRITE_READY bit is active (yielding a write-enable condition to the upper levels) when the FT-API library decides to do so.
		// Read functions must return the number of Bytes read (can be <= than the number of probed Bytes). Write functions must return the number of Bytes written
		// Return non-blocking, microseconds specify timeout
		// around FT.Select function
		// the bool indicates whether family of descriptors should be added to the lists
		private int Select(IList iDescriptors, IList oDescriptors, IList eDescriptors, uint microSeconds, bool isInternal)
      {
			ArrayList rCurDescr = null;
			ArrayList wCurDescr = null;
			ArrayList eCurDescr = null;
			UInt32 i;
			int n;
			
			lock (SyncSelect)
         {
				checkStatus(Status.running);
				
				if(isInternal)
            {
					iDescriptors = new ArrayList(); 
					oDescriptors = new ArrayList(); 
					eDescriptors = new ArrayList(); 
					convCounterSaved = retrieveDescriptors(iDescriptors, oDescriptors, eDescriptors);
				}
            else
            {
					if(iDescriptors == null) iDescriptors = new ArrayList(); 
					if(oDescriptors == null) oDescriptors = new ArrayList(); 
					if(eDescriptors == null) eDescriptors = new ArrayList(); 
					rCurDescr = new ArrayList(); 
					wCurDescr = new ArrayList(); 
					eCurDescr = new ArrayList(); 
					retrieveDescriptors(rCurDescr, wCurDescr, eCurDescr);
					foreach(Object j in rCurDescr)
               {
						i = (UInt32)j;
						if(iDescriptors.Contains(i))
							throw new TorsaRiaException(this, Error.invalidArgument, "iDescriptors contains internal " + i);
						if(singleThread)
							iDescriptors.Add(i);
					}
					foreach(Object j in wCurDescr)
               {
						i = (UInt32)j;
						if(oDescriptors.Contains(i))
							throw new TorsaRiaException(this, Error.invalidArgument, "oDescriptors contains internal " + i);
						if(singleThread)
							oDescriptors.Add(i);
					}
					foreach(Object j in eCurDescr)
               {
						i = (UInt32)j;
						if(eDescriptors.Contains(i))
							throw new TorsaRiaException(this, Error.invalidArgument, "eDescriptors contains internal " + i);
						if(singleThread)
							eDescriptors.Add(i);
					}
				}
				
				// With no descriptors nothing is selected: the call sleeps microSeconds/1000 ms
				// and returns 0, so 1,000,000 us sleeps 1000 ms.
				if(iDescriptors.Count+oDescriptors.Count+eDescriptors.Count==0)
            {
					internalSleep(microSeconds/1000);
					iDescriptors.Clear();
					oDescriptors.Clear();
					eDescriptors.Clear();
					n = 0;
				}
				
				else
            {
					// Each array is length-prefixed, with element 0 holding the count; sockets 7
					// and 9 give {2, 7, 9}. After the call the loops read the count back from
					// element 0.
					UInt32[] i_ = new UInt32[1 + iDescriptors.Count];
					UInt32[] o_ = new UInt32[1 + oDescriptors.Count];
					UInt32[] e_ = new UInt32[1 + eDescriptors.Count];
					i_[0] = (UInt32)i_.Length-1;
					o_[0] = (UInt32)o_.Length-1;
					e_[0] = (UInt32)e_.Length-1;
					iDescriptors.CopyTo(i_,1);
					oDescriptors.CopyTo(o_,1);
					eDescriptors.CopyTo(e_,1);
					
					GCHandle pinnedI = GCHandle.Alloc(i_, GCHandleType.Pinned);
					IntPtr ipI = Marshal.UnsafeAddrOfPinnedArrayElement(i_, 0);
					
					GCHandle pinnedO = GCHandle.Alloc(o_, GCHandleType.Pinned);
					IntPtr ipO = Marshal.UnsafeAddrOfPinnedArrayElement(o_, 0);
					
					GCHandle pinnedE = GCHandle.Alloc(e_, GCHandleType.Pinned);
					IntPtr ipE = Marshal.UnsafeAddrOfPinnedArrayElement(e_, 0);
					
					// fixed select timeout
					microSeconds = 500000;
					
					n = FT.SelectExt(ipI, ipO, ipE, microSeconds / (1000*1000), microSeconds % (1000*1000), false);

					pinnedI.Free();
					pinnedO.Free();
					pinnedE.Free();

					if(!isInternal)
               {
						iDescriptors.Clear();
						oDescriptors.Clear();
						eDescriptors.Clear();
						if(n>=0)
                  {
                     // Only caller descriptors are returned; the library's own are filtered out.
                     for (i=1;i<=i_[0];i++)
                        if(!rCurDescr.Contains(i_[i]))
                           iDescriptors.Add(i_[i]);
                     for (i=1;i<=o_[0];i++)
                        if(!wCurDescr.Contains(o_[i]))
                           oDescriptors.Add(o_[i]);
                     for (i=1;i<=e_[0];i++)
                        if(!eCurDescr.Contains(e_[i]))
                           eDescriptors.Add(e_[i]);
						}
					}
				}
				return n;
			}
		}

		public Int64 ElapsedMicroseconds(System.Diagnostics.Stopwatch sw)
		{
			// Converts Stopwatch ticks to microseconds. With Frequency 10,000,000, 25,000 ticks
			// give 2,500 us.
			return (long)(1000000.0 * sw.ElapsedTicks / Stopwatch.Frequency);
		}

		/// <summary>
		/// Keeps a running min, max, total and integer mean of FT.Run durations. The internal
		/// thread logs and resets them once a minute.
		/// </summary>
		private void trun_min_max_avg_upd(Int64 last)
		{
			tnum++;

			if (last < tmin) {
				tmin = last;
			}
			if (last > tmax) {
				tmax = last; 
				tmax_time = DateTime.Now;
			}
			ttot = ttot + last;
			tavg = ttot / tnum;
		}

		public  void tx_min_max_avg_upd(Int64 last)
		{
			txclbk_num++;

			if (last < txclbk_min) {
				txclbk_min = last;
			}
			if (last > txclbk_max) {
				txclbk_max = last; 
				txclbk_max_time = DateTime.Now;
			}
			txclbk_tot = txclbk_tot + last;
			txclbk_avg = txclbk_tot / txclbk_num;
		}

		public void ntfy_min_max_avg_upd(Int64 last)
		{
			ntfyclbk_num++;

			if (last < ntfyclbk_min) {
				ntfyclbk_min = last;
			}
			if (last > ntfyclbk_max) {
				ntfyclbk_max = last; 
				ntfyclbk_max_time = DateTime.Now;
			}
			ntfyclbk_tot = ntfyclbk_tot + last;
			ntfyclbk_avg = ntfyclbk_tot / ntfyclbk_num;
		}


		/// <summary>
		/// Loop of the internal thread in multipleThreads mode: raise the idle event, wait on the
		/// library sockets, run FT once and log stats every minute. It exits when status leaves
		/// running, when no conversations remain, or after maxInactivityInterval without callbacks.
		/// </summary>
		private void threadStart()
      {
			dnetTrace(TraceLevel.full, Thread.CurrentThread.Name + " entered ...");

			trun_last_minute.Start(); //to let communicate stats every minute
			try
         {
				while (st == Status.running)
            {
					if(option_debugrun) dnetTrace(TraceLevel.full, "threadStart #1");
				if(CommunicationIdleEvent != null)
						lock (SyncStatus)
							CommunicationIdleEvent(this);
					if(option_debugrun) dnetTrace(TraceLevel.full, "threadStart #2");
					int descriptors = Select(null, null, null, sleepUSecTot, true);
					if(option_debugrun) dnetTrace(TraceLevel.full, "Select returned " + descriptors);
					if(descriptors==0)
                  {
						// Zero is also a timeout, so convCounterSaved tells "no conversations"
						// apart from "nothing ready". The thread stops only in the first case, and
						// only when stopIfNoConnections is set and Connection.atLeastOne holds.
						if(stopIfNoDesc && Connection.atLeastOne && convCounterSaved==0)
                  {
							dnetTrace(TraceLevel.normal, Thread.CurrentThread.Name + " going to die for no connections");
							break;
						}
						else
                  {
							// Sleep(0) only yields the rest of the time slice.
							internalSleep(0);
						}
					}
					// A Select error is logged and waited out for millisecondsTimeout, and FT.Run
					// still runs this round.
					if (descriptors<0)
                  {
						dnetTrace(TraceLevel.warning, "ignored " + descriptors + " error returned by FTSelectExt");
						internalSleep(sleep);
					}
					if(option_debugrun) dnetTrace(TraceLevel.full, "Entering FT.Run");
					trun_measurement.Start();
					Error err = (Error)FT.Run();
					trun_measurement.Stop();
					trun_min_max_avg_upd(ElapsedMicroseconds(trun_measurement));
					trun_measurement.Reset();
					// Minutes is above 0 once at least a full minute has passed since the last
					// reset.
					if (trun_last_minute.Elapsed.Minutes > 0) {
						trun_last_minute.Reset();
						trun_last_minute.Start();
						string s1 = String.Format("DNET-STATS {0,-12} [uSec]   < Min ={1,10}, Max ={2,10}, Ave ={3,10} Num ={4,10} Tot ={5,10} MaxTime ={6,10} >",
									  "TRun", tnum!=0?tmin:0, tmax, tavg, tnum, ttot, tnum!=0?String.Format("{0:HH.mm.ss.fff}", tmax_time):"0");
						dnetTrace(TraceLevel.warning, s1);

						tmin=long.MaxValue;tmax=0;tavg=0;tnum=0;ttot=0;
						string s2 = String.Format("DNET-STATS {0,-12} [uSec]   < Min ={1,10}, Max ={2,10}, Ave ={3,10} Num ={4,10} Tot ={5,10} MaxTime ={6,10} >", 
						 						  "TxClbk", txclbk_num!=0?txclbk_min:0, txclbk_max, txclbk_avg, txclbk_num, txclbk_tot, txclbk_num!=0?String.Format("{0:HH.mm.ss.fff}", txclbk_max_time):"0");
						dnetTrace(TraceLevel.warning, s2);

						txclbk_min=long.MaxValue;txclbk_max=0;txclbk_avg=0;txclbk_num=0;txclbk_tot=0;
						string s3 = String.Format("DNET-STATS {0,-12} [uSec]   < Min ={1,10}, Max ={2,10}, Ave ={3,10} Num ={4,10} Tot ={5,10} MaxTime ={6,10} >",
									  "SbsNtfyClbk", ntfyclbk_num!=0?ntfyclbk_min:0, ntfyclbk_max, ntfyclbk_avg, ntfyclbk_num, ntfyclbk_tot, ntfyclbk_num!=0?String.Format("{0:HH.mm.ss.fff}", ntfyclbk_max_time):"0");
						dnetTrace(TraceLevel.warning, s3);

						ntfyclbk_min=long.MaxValue;ntfyclbk_max=0;ntfyclbk_avg=0;ntfyclbk_num=0;ntfyclbk_tot=0;
					}
					
					if(option_debugrun) dnetTrace(TraceLevel.full, "Returning FT.Run: " + (int)err);
					// An FT.Run error ends the loop through the catch below.
					if(err != Error.OK)
						throw new TorsaRiaException(this, err);
					else if (DateTime.Now - activityLast > inactivity)
               {
						dnetTrace(TraceLevel.normal,Thread.CurrentThread.Name + " going to die for inactivity " + inactivity);
						break;
					}
				}
			}
			catch(Exception e)
         {
				dnetTrace(TraceLevel.error, Thread.CurrentThread.Name + " caught and rethrowing: " + e.ToString());
				System.Diagnostics.Debug.WriteLine(e.ToString());
				dnetTrace(TraceLevel.error, "Lib status:"+this.st.ToString());
				// The exception event runs under SyncStatus. The exception is then rethrown unless
				// the library is disposed, and an exception escaping a thread ends the process
				// under the default .NET policy.
				if(CommunicationExceptionEvent != null)
					lock (SyncStatus)
						CommunicationExceptionEvent(this);
				if(st != Status.disposed)
					throw;
			}
			finally
         {
				dnetTrace(TraceLevel.full, Thread.CurrentThread.Name + " exited");
			}
		}

		/// <summary>
		/// <para> Opening phase: missing class library loading. </para>
		/// <para> Setting classes here would lead to structPtr validation errors:
		/// on the enrichment of GIDP entity mask done by the provider.
		/// Temporary solution: call FTExtendClass with a STRUCT SIB_DESC_CLASS_PARAMS with 146 bytes </para>
		/// </summary>
		private void loadGidpPartial()
		{
			// A failure here is only traced; open continues and status stays opening.
			IntPtr structDescriptor = FT.ParseD("STRUCT SIB_DESC_CLASS_PARAMS 146\nLONG EntityID\nSTRING EntityName[64]\nENDSTRUCT\n", 1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
			Error err = structDescriptor==IntPtr.Zero ? Error.internalError : (Error)FT.ExtendClass(structDescriptor);
			if (structDescriptor==IntPtr.Zero || err!=Error.OK)
				dnetTrace(TraceLevel.normal, "loadGidpPartial failed: sk=" + (structDescriptor==IntPtr.Zero?"Zero":"NotZero") + ",Error=" + err);
		}

		/// <summary>
		/// Reads _valdario.ini from the working directory. Each recognised line holds one keyword,
		/// matched case-insensitively. A trailing space or tab adds an empty word, so that line is
		/// ignored. valdarioEventArgs only counts after a valdario line. A missing or unreadable
		/// file is traced, never thrown.
		/// </summary>
		internal void ParseDNetInitFile()
      {
			try
         {
				using (StreamReader sr = new StreamReader("_valdario.ini"))
            {
					dnetTrace(TraceLevel.normal, "Open init file name _valdario.ini");
					string line;
					while ((line = sr.ReadLine()) != null)
               {
						dnetTrace(TraceLevel.normal, "Read init line " + line);
						string[] words = line.Split(new char[] { '\n', ' ', '\t' });
						int nwords = words.GetLength(0);
						if (nwords == 1 && String.Compare(words[0], "valdario", true) == 0)
                  {
							dnet = true;
							FT.SetTraceMiddle(libLogFile, 1);     // enable middle
							dnetTrace(TraceLevel.normal, "dnet = true");
						}
						if (nwords == 1 && String.Compare(words[0], "valdarioInOut", true) == 0)
                  {
							dnetInOut = true;
							dnetTrace(TraceLevel.normal, "dnetInOut = true");
						}
						if (nwords == 1 && String.Compare(words[0], "valdarioEventArgs", true) == 0 && dnet)
                  {
							dnetEventArgs = true;
							dnetTrace(TraceLevel.normal, "dnetEventArgs = true");
						}
						if (nwords == 1 && String.Compare(words[0], "DEBUGRUN", true) == 0)
                  {
							option_debugrun = true;
							dnetTrace(TraceLevel.normal, "option_debugrun = true");
						}
					}
				}
         }
         catch (System.IO.FileNotFoundException)
         {
				dnetTrace(TraceLevel.normal, "InitFile: _valdario.ini not found");
         }
			catch (Exception ex)
         {
				dnetTrace(TraceLevel.normal, ex.ToString());
			}
		}

		public class TraceEventArgs : TorsaRiaEventArgs
      {
			public readonly TraceSource traceSource;
			public readonly TraceLevel traceLevel;
			public readonly string message;
			internal TraceEventArgs(TraceSource ts, TraceLevel tl, string m)
         {
				traceSource = ts;
				traceLevel = tl;
				message = m;
			}
		}
	}
}
