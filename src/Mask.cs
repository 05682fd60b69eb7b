/*
 * Wraps an IntPtr handle obtained for one entity class. The constructor gets the handle and only
 * then marks the object running. addSegment adds segments to the handle under the status lock.
 * destroy closes the object before releasing the handle.
 */
using System;


namespace valdario {
	public class Mask: Disposable {
		internal readonly IntPtr m;


		public Mask( EntityClass entityClass ): base( "Mask" ) {	// throws TorsaRiaException if entityClass==null
			apiTrace(true);
			try {
				if (entityClass==null)
					throw new TorsaRiaException(this,Error.noSuchEntityClass,"null EntityClass");

				internalName="classID="+entityClass.id;

				m = FT.CreateMask( entityClass.id );
				// A zero handle means creation failed; the status is set to running only after a
				// non-zero handle is obtained.
				if (m==IntPtr.Zero)
					throw new TorsaRiaException(this,Error.generic);

				st=Status.running;
			}
			finally {
				apiTrace(false);
			}
		}

		public Mask( uint classID ): this(EntityClass.getEntityClassChecked(classID,"")) {}	// throws TorsaRiaException if entityClass==null
		public Mask( string className ): this(EntityClass.getEntityClassChecked(0,className)) {}	// throws TorsaRiaException if entityClass==null

		public virtual void addSegment( string maskedSegment ) {	// throws TorsaRiaException
			Error error;
			lock (this.SyncStatus) {
				checkStatus(Status.running);
				// A null segment is passed on as an empty string rather than rejected.
				if (maskedSegment==null) maskedSegment="";
				error = (Error)FT.AddFieldToMask( m,maskedSegment );
				if (error!=Error.OK) throw new TorsaRiaException(this,error);
			}
		}

		internal override void destroy() {
			apiTrace(true);
			try {
				closeAsDispose();
				FT.DestroyMask( m );
			}
			finally {
				apiTrace(false);
			}
		}
	}

	/// <summary>
	/// This namespace contains C# classes that implement TorsaRia features.
	/// </summary>
	public class NamespaceDoc {
		private NamespaceDoc() {}
	}
}
