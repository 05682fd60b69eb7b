/*
 * Holds a read-only transaction identifier made of three numeric IDs and a time stamp, built
 * either from separate values or from an FT.FTTransactionID. Both constructors fill timeStamp with
 * a non-null TimeStamp, using one built from null when no time stamp or source is given. Equality
 * and hashing both use all four parts, so instances can serve as dictionary keys.
 */
using System;

namespace valdario
{
    [Serializable]
    public class TransactionID
    {
        public readonly uint businessServiceID, clientServiceID, clientID;
        public readonly TimeStamp timeStamp;

        public TransactionID(uint bsID, uint csID, uint cID, TimeStamp ts)
        {
            businessServiceID = bsID;
            clientServiceID = csID;
            clientID = cID;
            // A null ts is replaced with new TimeStamp(null), which lets ToString read
            // timeStamp.seconds without a null check.
            timeStamp = ts == null ? new TimeStamp(null) : ts;
        }

        internal TransactionID(FT.FTTransactionID ftTransactionID)
        {
            // A null source gives all three IDs as 0 and a time stamp built from null, not a null
            // object.
            if (ftTransactionID == null)
            {
                businessServiceID = clientServiceID = clientID = 0;
                timeStamp = new TimeStamp(null);
            }
            else
            {
                businessServiceID = ftTransactionID.businessServiceID;
                clientServiceID = ftTransactionID.clientServiceID;
                clientID = ftTransactionID.clientID;
                timeStamp = new TimeStamp(ftTransactionID.timeStamp);
            }
        }

        public override string ToString()
        {
            // base.ToString() gives the runtime type name, so the output looks like
            // valdario.TransactionID[1,2, 3,(seconds,counter)].
            return base.ToString() + "[" + businessServiceID + "," + clientServiceID + ", " + clientID + ",(" + timeStamp.seconds + "," + timeStamp.counter + ")]";
        }

        public override bool Equals(object anotherTransactionID)
        {
            if (anotherTransactionID == null)
                return false;
            TransactionID anotherTransID = anotherTransactionID as TransactionID;
            if (anotherTransID == null)
                return false;
            // A reference match returns true at once; otherwise all three IDs must match, and
            // Object.Equals compares the time stamps, treating two nulls as equal.
            return this == anotherTransID || this.businessServiceID == anotherTransID.businessServiceID && this.clientServiceID == anotherTransID.clientServiceID && this.clientID == anotherTransID.clientID && Object.Equals(this.timeStamp, anotherTransID.timeStamp);
        }

        public override int GetHashCode()
        {
            // The XOR of the three IDs is cast to int, so values above int.MaxValue turn negative,
            // and different IDs can collide, e.g. 1^2^3 is 0.
            return (int)(businessServiceID ^ clientServiceID ^ clientID) ^ (timeStamp == null ? 0 : timeStamp.GetHashCode());
        }
    }
}
