using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;

namespace valdario
{

    /// <summary>Base class for disposable entities</summary>
    /// <remarks>This is the class for objects that allocate native resources and need to be closed or
    /// disposed once they are used, at the explicit request of the user code.  This class:
    /// <ul>
    /// <li> defines Dispose and Close methods that free unmanaged memory, whose actual implementation must be in derived classes;</li>
    /// <li> triggers a warning if an object is awaiting garbage collection without explicit Close or Dispose calls;</li>
    /// <li> protects objects from calls to Dispose or Close while in other Close calls or in calls to TorsaRia events;</li>
    /// <li> keeps a parent reference, used to destroy child objects together with their parent;</li>
    /// <li> register all instances in a class array, not to miss the implicit call to Dispose in public callback procedures.</li>
    /// </ul>
    /// </remarks>
    public abstract class Disposable : IDisposable
    {
        /// <summary>Class of the derived object.</summary>
        internal readonly string myType;

	/// <summary>Actual destructor to be implemented in derived classes</summary>
	internal abstract void destroy();

	/// <summary>Class constructor</summary>
        internal Disposable() : this("", null) 
        {
        }

	/// <summary>Class constructor</summary>
        internal Disposable(string myT) : this(myT, null) 
        {
        }

        /// <summary>Class constructor</summary>
        internal Disposable(string myT, Disposable p)
        {
	    // Each instance stays registered from construction until it is disposed, and Close leaves
	    // it registered. While registered, the static list keeps it reachable, so its finalizer
	    // cannot run.
	    parent = p;
	    myType = myT;
	    lock (setOfObjects.SyncRoot)
	    {
		setOfObjects.Add(this);
	    }
        }

        /// <summary>Destructor</summary>
        ~Disposable()
        {
            if (SyncStatus != null) // null when a derived constructor threw before this one ran
                destroyInternal(true, true);
        }

        /// <summary>Current status of the object.</summary>
	/// <remarks>Normal statuses are <c>running</c> and <c>disposed</c></remarks>
        public virtual Status status { get { return st; } }
        /// <summary>Current status of the object.</summary>
	internal volatile Status st = Status.init;

        /// <summary>Whether the call to <c>GC.SuppressFinalize</c> is skipped when the object is disposed.</summary>
        public virtual bool suppressFinalizeForbidden { get { return sfForbidden; } set { sfForbidden = value; } }

        /// <summary>Assigned name, if any.</summary>
	string myName = null;

        /// <summary>Object name.</summary>
	/// <remarks>Returns the name assigned by the user code, or null if none was assigned.</remarks>
        public virtual string name { get { return myName; } set { myName = value; } }
	/// <summary>Object internal name.</summary>
	internal string internalName = null;

        /// <summary>Disposes of the object.</summary>
        /// <remarks>Releases the native resources allocated to the object, closes or disposes its child objects
	/// and removes the object from the class object list.
	/// Unless <c>suppressFinalizeForbidden</c> is set, the finalizer is suppressed afterwards.
	/// Successive calls do not raise errors.</remarks>
	public virtual void Dispose()
        {
            destroyInternal(true, false);
        }

	/// <summary>
	/// Closes the object.
	/// </summary>
	/// <remarks>
	/// Releases the native resources allocated to a running object, but leaves it registered
	/// until it is disposed.
	/// </remarks>
	public virtual void Close()
	{
            destroyInternal(false, false);
	}

        /// <summary>Code common to destructor, Close, and Dispose</summary>
        private void destroyInternal(bool isDispose, bool gcCalled)
        {
	    apiTrace(true);
	    try
	    {
		if (gcCalled)
		{
		    // At process shutdown the object is left as is, with no warning and no native cleanup.
		    if (Environment.HasShutdownStarted) return;
		    Lib.lib.dnetTrace(TraceLevel.warning, this+" automatically "+(isDispose ? "disposed" : "closed")+" without an explicit Close/Dispose call");
		}

		Status st0;
		lock (SyncStatus)
		{
		    st0 = st;
		    // Dispose always leads to disposed. Close leads to closing unless the object is
		    // already disposed. Example: running then Close gives closing and destroy runs;
		    // closing then Dispose gives disposed and the object is unregistered without a second
		    // destroy; disposed then either call does nothing.
		    st = (isDispose||st0==Status.disposed) ? Status.disposed : Status.closing;
		    // destroy runs only when leaving running, so native cleanup happens at most once. The
		    // new status is already set when it runs.
		    if (st0 == Status.running) destroy(); // destroying
		    // The object is unregistered only on its first transition into disposed.
		    if (st0 != Status.disposed && st == Status.disposed) // removing reference in object list
		    {
			lock (setOfObjects.SyncRoot)
			{
			    setOfObjects.Remove(this);
			}
			if (!sfForbidden)
			{
			    GC.SuppressFinalize(this); // No destructor (finalizer) needed
			}
		    }
		}
	    }
	    finally
	    {
		apiTrace(false);
	    }
        }

        /// <summary>Array of objects pending disposal or closing, to ware against garbage collection losing events.</summary>
	internal static readonly ArrayList setOfObjects = new ArrayList();

	/// <summary>Finalization state</summary>
	bool sfForbidden=false;

        /// <summary>Current object parent, if any.</summary>
	internal Disposable parent = null;

	/// <summary>Object to synchronise all activity (state, class array) and avoid simultaneous calls to Close and/or events.</summary>
	internal readonly object SyncStatus = new object();

	/// <summary>Object info with internal name and name.</summary>
	public override string ToString()
	{
	    // The user-assigned name takes precedence over the internal name. With both null, the
	    // result is "Connection[]".
	    return myType+"["+ (myName!=null ? myName : internalName) +"]";
	}

        /// <summary>Diagnostics.</summary>
	internal void ignoredEvent(string eventName)
	{
	    // Disposed objects drop events without a warning.
	    if (this.st != Status.disposed)
	    {
		Lib.lib.dnetTrace(TraceLevel.warning, eventName+" not invoked with "+this.st+" status in "+this);
	    }
	}

        /// <summary>Diagnostics</summary>
	internal void closeAsDispose()
	{
	    // Only an object that Close has just put into closing is turned into disposed, and a
	    // warning is logged.
	    if (st == Status.closing)
	    {
		Lib.lib.dnetTrace(TraceLevel.warning, this+".Close implemented as Dispose");
		st = Status.disposed;
	    }
	}

        /// <summary>Diagnostics</summary>
	internal void apiTrace(bool enter)
	{
	    if (Lib.lib.dnetInOut) Lib.lib.apiTrace(enter, this, false);
	}

        ///<summary>Debug method.</summary>
	internal void debug(string s)
	{
	    System.Console.WriteLine(">>> "+System.Threading.Thread.CurrentThread.Name+" <<< "+s);
	}

        /// <summary>Verification.</summary>
	internal void checkStatus(Status expected)
	{
	    // Example message: "opening instead of init".
	    if (st != expected)
	    {
		throw new TorsaRiaException(this, Error.invalidStatus, st+" instead of "+expected);
	    }
	}
    } // Disposable

} // namespace valdario
