using System;
using System.Runtime.InteropServices;
namespace valdario {
    /// <summary>
    /// Represents a field in an EntityClass or derived class.
    /// </summary>
    /// <remarks>
    /// <c>EntityField</c> represents a field in an <c>EntityClass</c> or derived class.
    /// Each EntityClass has a single parent class and zero or more derived classes.
    /// </remarks>
    public sealed class EntityField {
        // Constructor
        internal EntityField(FT.SKFieldRec field, uint i, EntityClass parent) {
            try {
                ec = null;
                ecParent = parent;
                fieldName = field.fieldName;
                fieldIndex = i;
                pType = field.pType;
                offs = field.offset;
                // Integer division. Example: len 40 with numElems 10 gives 4 bytes per value.
                // numElems 0 throws DivideByZeroException.
                lenSingle = (field.len/field.numElems);
                lenTotal = field.len;
                // For STRING, one element is reserved for the terminating zero byte. Example:
                // numElems 21 leaves 20 usable bytes.
                numElems = (field.pType == EntityFieldType.STRING ? field.numElems - 1 : field.numElems);
                if (pType == EntityFieldType.NONE) {
                    // NONE means a nested class. It is looked up only when field.derived is
                    // nonzero, and a missing class throws.
                    ec = field.derived != 0 ? EntityClass.getEntityClass(field.fieldType) : null;
                    if (ec == null)
                        throw new TorsaRiaException(Error.invalidFieldType, field.fieldType + " of field " + fieldName);
                }
                if (pType < EntityFieldType.NONE || pType > EntityFieldType.POINTER)
                    throw new TorsaRiaException(Error.invalidFieldType, "primitive type " + ((int)pType) + " of field " + fieldName);
            } finally {
            }
        }

        /// <summary>Gets a reference to the <c>EntityClass</c> or derived class to which this field belongs. Typically this reference is used to create an <c>EntityRecord</c> of this type.</summary>
        public EntityClass entityClass { get { return ec; } }

        /// <summary>Gets a reference to the parent <c>EntityClass</c> of this field.</summary>
        public EntityClass entityClassParent { get { return ecParent; } }
        /// <summary>Gets the field name within the current class.</summary>
        public string name { get { return fieldName; } }
        /// <summary>Gets the field data type.</summary>
        public EntityFieldType type { get { return pType; } }
        /// <summary>Gets the number of values in this field.</summary>
        public uint numElements { get { return numElems; } }
        /// <summary>Gets the total required data buffer size, in bytes, for all values in this field.</summary>
        public uint dataSize { get { return lenTotal; } }
        /// <summary>Gets the offset in bytes from the start of the buffer to the first byte of this field.</summary>
        /// <remarks>Fields in an <c>EntityRecord</c> are normally stored sequentially starting from offset 0.</remarks>
        public uint offset { get { return offs; } }

        internal void setFieldLong(byte[] data, uint start, long value, bool unsigned) {
            // The buffer is pinned so the computed address stays valid while writing. It is
            // unpinned in finally, even when the range check throws.
            GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr bufPtr = Marshal.UnsafeAddrOfPinnedArrayElement(data, (int)start);
            try {
                switch (lenSingle) {
                case 1:
                    // The checked cast rejects out-of-range values. Example: 300, or -1 for an
                    // unsigned field, throws OverflowException, which becomes typeMismatch. The
                    // outer unchecked cast only reinterprets the bits, so -1 is stored as 0xFF.
                    Marshal.WriteByte(bufPtr, unsigned ? checked((byte)value) : (byte)checked((sbyte)value));
                    break;
                case 2:
                    // Unsigned 65535 passes the check and is stored with the bit pattern of short
                    // -1.
                    Marshal.WriteInt16(bufPtr, unsigned ? (short)checked((ushort)value) : checked((short)value));
                    break;
                case 4:
                    Marshal.WriteInt32(bufPtr, unsigned ? (int)checked((uint)value) : checked((int)value));
                    break;
                case 8:
                    // All 64 bits are stored without a range check. A negative value in an
                    // unsigned field is kept as its two's complement.
                    Marshal.WriteInt64(bufPtr, value);
                    break;
                default:
                    throw new InternalError("lenSingle is " + lenSingle);
                }
            } catch (System.OverflowException e) {
                // Overflow is reported as typeMismatch, with the value and field name in the
                // message.
                throw new TorsaRiaException(null, Error.typeMismatch, "value " + value + " for field " + fieldName, e);
            } finally {
                gch.Free();
            }
        }

        internal long getFieldLong(byte[] data, uint start, bool unsigned) {
            GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr bufPtr = Marshal.UnsafeAddrOfPinnedArrayElement(data, (int)start);
            long res = 0;
            try {
                switch (lenSingle) {
                case 1:
                    res = Marshal.ReadByte(bufPtr);
                    // Stored byte 0xFF reads as -1 when signed and as 255 when unsigned.
                    if (!unsigned) res = (sbyte)((byte)res);
                    break;
                case 2:
                    res = Marshal.ReadInt16(bufPtr);
                    // ReadInt16 sign-extends. The ushort cast turns -1 back into 65535 for
                    // unsigned fields.
                    if (unsigned) res = (ushort)res;
                    break;
                case 4:
                    res = Marshal.ReadInt32(bufPtr);
                    if (unsigned) res = (uint)res;
                    break;
                case 8:
                    res = Marshal.ReadInt64(bufPtr);  /* signed or unsigned, all 64 bits are the value */
                    break;
                default:
                    throw new InternalError("lenSingle is " + lenSingle);
                }
            } finally {
                gch.Free();
            }
            return res;
        }

        internal void setFieldDouble(byte[] data, uint start, double value) {
            GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr bufPtr = Marshal.UnsafeAddrOfPinnedArrayElement(data, (int)start);
            try {
                switch (lenSingle) {
                case 8:
                    double[] arrD = {value};
                    Marshal.Copy(arrD, 0, bufPtr, 1);
                    break;
                case 4:
                    // 4-byte fields are narrowed to float. Example: 0.1 reads back as
                    // 0.100000001490116, and values beyond float range become infinity.
                    float[] arrF = {(float)value};
                    Marshal.Copy(arrF, 0, bufPtr, 1);
                    break;
                default:
                    throw new InternalError("lenSingle is " + lenSingle);
                }
            } finally {
                gch.Free();
            }
        }

        internal double getFieldDouble(byte[] data, uint start) {
            GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr bufPtr = Marshal.UnsafeAddrOfPinnedArrayElement(data, (int)start);
            double res = 0.0;
            try {
                switch (lenSingle) {
                case 8:
                    double[] arrD = new double[1];
                    Marshal.Copy(bufPtr, arrD, 0, 1);
                    res = arrD[0];
                    break;
                case 4:
                    float[] arrF = new float[1];
                    Marshal.Copy(bufPtr, arrF, 0, 1);
                    res = arrF[0];
                    break;
                default:
                    throw new InternalError("lenSingle is " + lenSingle);
                }
            } finally {
                gch.Free();
            }
            return res;
        }

        internal void setFieldString(byte[] data, uint start, string value) {
            // The length limit applies to encoded bytes, not characters. A null value throws from
            // GetBytes.
            byte[] vBytes = Lib.lib.enc.GetBytes(value);
            if (vBytes.Length > numElems)
                throw new TorsaRiaException(Error.typeMismatch, "Length " + vBytes.Length + " of value is greater than length " + numElems + " of field " + fieldName);
            // An embedded zero would end the string early when getFieldString reads it back.
            if (Array.IndexOf(vBytes, (byte)0) >= 0)
                throw new TorsaRiaException(Error.invalidArgument, "value with a zero byte inside");
            Array.Copy(vBytes, 0, data, start, vBytes.Length);
            // Bytes after the terminator are left unchanged, and readers stop at the first zero.
            data[start + vBytes.Length] = 0;
        }
        internal string getFieldString(byte[] data, uint start) {
            // This writes into the caller's buffer. It forces a terminator at the reserved last
            // byte so the scan ends inside the field.
            data[start + numElems] = 0;
            // Returns the bytes before the first zero. Example: "AB", 0, ... reads as "AB".
            for (int i = 0; i <= numElems; ++i) {
                if (data[start + i] == 0)
                    return Lib.lib.enc.GetString(data, (int)start, i);
            }
            return null;
        }

        /// <summary>Returns a string representation of this field object.</summary>
        public override string ToString() { return "field " + fieldName + " of " + ecParent; }

        internal readonly EntityClass ec;                ///< derived <c>EntityClass</c> of this field (if any) or <c>null</c>.
        internal readonly EntityClass ecParent;          ///< <c>EntityClass</c> of this field.
        internal readonly string fieldName;              ///< name of this field in its <c>EntityClass</c>.
        internal readonly uint fieldIndex;               ///< index number of this field in its <c>EntityClass</c> (key field has index number 0, first non-key field index number 1 etc.)
        internal readonly EntityFieldType pType;             ///< primitive type of this field.
        internal readonly uint offs;                     ///< offset in bytes from start of <c>EntityRecord</c> of this field.
        internal readonly uint lenSingle;                ///< length in bytes of a single value of this field.
        internal readonly uint lenTotal;                 ///< total length in bytes of all values of this field.
        /// <summary>
        /// For STRING this excludes the reserved terminator byte.
        /// </summary>
        internal readonly uint numElems;                 ///< number of values in this field.
    }
}
