using System;

/// <summary>Support for cdecl calls from the Windows FT libraries.</summary>
[AttributeUsage(AttributeTargets.Delegate)]
[Serializable]
public sealed class CallConvCdeclAttribute : Attribute
{
    /// <summary>Constructor.</summary>
    public CallConvCdeclAttribute() {}
} // CallConvCdeclAttribute
