using System;

namespace valdario
{
    /// <summary>TorsaRia Connection Context</summary>
    /// <remarks>A connection context holds attributes that can be passed when opening a connection.</remarks>
    public class ConnectionContext : Disposable
    {
# region API CLASS MEMBERS
	/// <summary>Unmanaged pointer.</summary>
	internal IntPtr ftContext;
# endregion API CLASS MEMBERS

# region API CLASS CONSTRUCTION
	/// <summary>Constructor.</summary>
	public ConnectionContext() : base("ConnectionContext")
	{
	    apiTrace(true);
	    try
	    {
		ftContext = FT.CreateContext();
		if (ftContext == IntPtr.Zero) throw new TorsaRiaException(this, Error.generic);
		// Only a context whose native handle was created reaches running, which setAttribute
		// requires.
		st = Status.running;
	    }
	    finally
	    {
		apiTrace(false);
	    }
	}
# endregion API CLASS CONSTRUCTION

# region API CLASS METHODS

	/// <summary>Sets an extended property.</summary>
	/// <remarks>A null value is passed as an empty string. The attribute is also appended to the internal name of the context.</remarks>
	public virtual void setAttribute(ContextAttribute contextAttribute, string value)
	{
	    // The lock keeps the status check, the name update and the native call together when
	    // several threads set attributes.
	    lock (SyncStatus)
	    {
		checkStatus(Status.running);
		if (value == null) value = "";
		// Entries are comma-separated, so setting A=x then B=y gives "(A=x),(B=y)"; a failed
		// native call still leaves its entry in the name.
		if (internalName == null) internalName = ""; else internalName += ",";
		internalName += "("+contextAttribute+"="+value+")";
		Error e = (Error) FT.SetContextAttribute(ftContext, (int) contextAttribute, value);
		if (e != Error.OK) throw new TorsaRiaException(this, e);
	    }
	}
#endregion API CLASS METHODS

	/// <summary>Destroys the native context.</summary>
        internal override void destroy()
        {
	    apiTrace(true);
	    try
	    {
		closeAsDispose();
		FT.DestroyContext(ftContext);
	    }
	    finally
	    {
		apiTrace(false);
	    }
	}
    } // ConnectionContext
} // namespace valdario
