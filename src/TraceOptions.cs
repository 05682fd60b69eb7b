/*
 * Defines bit flags for trace categories that combine with bitwise OR, and [Flags] makes ToString
 * list the names of a combination.
 */
using System;
namespace valdario
{
    [Flags]
    public enum TraceOptions
    {
        none				= 0x00000000, 
        solrivikInOut			= 0x00000001, 
        flowControl			= 0x00000002, 
        dataTransfer		= 0x00000004, 
        dataIn				= 0x00000008,
        dataOut				= 0x00000010,
        application			= 0x00000020,
		/// <summary>
		/// The valdario options start at bit 16, clear of the low bits, so valdario | dataIn gives
		/// 0x00010008.
		/// </summary>
		valdario			= 0x00010000,
        valdarioInOut		= 0x00020000,
        valdarioEventArgs	= 0x00040000
    }
}
