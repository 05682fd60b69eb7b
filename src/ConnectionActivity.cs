namespace valdario
{
    /// <summary>Base class for parented objects.</summary>
    public abstract class ConnectionActivity : Disposable
    {
	/// <summary>Constructor.</summary>
	/// <remarks>Parent is set to the connection in the corresponding class constructor.</remarks>
	internal ConnectionActivity(string myT, Connection c) : base(myT)
	{
	    apiTrace(true);
	    try
	    {
		// A null connection is rejected before the parent is assigned.
		if (c == null) throw new TorsaRiaException(this, Error.invalidArgument, "null connection");
		this.parent = c;
	    }
	    finally
	    {
		// The closing trace runs in finally so it pairs with the opening one even when the check
		// throws.
		apiTrace(false);
	    }
	}
# region API CLASS METHODS
	/// <summary>Accessor.</summary>
	public virtual Connection connection
	{
	    get
	    {
		return (Connection) parent;
	    }
	}
# endregion API CLASS METHODS
    } // ConnectionActivity
} // namespace valdario
