/*
 * Holds a three-part revision compared field by field, H first, then M, then L, and printed as
 * H.M.L; equality requires the exact Revision type.
 */
using System;


namespace valdario {
	public class Revision: IComparable {
		public readonly uint H;
		public readonly uint M;
		public readonly uint L;

		public Revision( uint h, uint m, uint l ) {
			H=h; M=m; L=l;
		}
		internal Revision( FT.FTRevision ftRevision ) {
			// A null source leaves all three parts at zero.
			if (ftRevision!=null) {
				H = ftRevision.revision[0];
				M = ftRevision.revision[1];
				L = ftRevision.revision[2];
			}
		}

		public override string ToString() {
			return H+"."+M+"."+L;
		}

		public int CompareTo( Object anotherRevision ) {
			if (anotherRevision==null) throw new ArgumentException("is null","anotherRevision");
			if (anotherRevision.GetType()!=typeof(Revision)) throw new ArgumentException("is not a Revision","anotherRevision");

			Revision a = (Revision)anotherRevision;
			// Differences are taken as long so uint gaps cannot overflow; for example 1.2.3
			// against 1.4.0 gives 2-4 = -2, returned as -1.
			long result = (H==a.H ? M==a.M ? (long)L-a.L : (long)M-a.M : (long)H-a.H);
			return (result<0 ? -1 : (result>0 ? 1 : 0));
		}

		public override bool Equals( Object anotherRevision ) {
			if (anotherRevision==null || anotherRevision.GetType()!=typeof(Revision)) return false;
			
			Revision a = (Revision)anotherRevision;
			return (this==a || (H==a.H && M==a.M && L==a.L));
		}

		public override int GetHashCode() {
			return (int)(H^M^L);
		}
	}
}
