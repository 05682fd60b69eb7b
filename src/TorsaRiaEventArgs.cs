namespace valdario
{
    using System;

    /// <summary>Base class for TorsaRiaEventArgs</summary>
    /// <remarks>Users of the TorsaRia API may want to log the API parameters, which are presented in string format.</remarks>
    public class TorsaRiaEventArgs : System.EventArgs, IDump
    {
	/// <summary>Returns the API parameters as a string.</summary>
	public override string ToString()
	{
	    // This form always includes the header with offset zero, and passes true where the
	    // overload passes false.
	    return Lib.lib.ToString(this, true, true, 0);
	}
	/// <summary>Returns the API parameters as a string.</summary>
	public virtual string ToString(bool withHeader, uint offset)
	{
	    return Lib.lib.ToString(this, false, withHeader, offset);
	}
    } // TorsaRiaEventArgs
} // namespace valdario
