/*
 * Wraps a native key/value handle: set fills it from an entity's data buffer and marks the object
 * running, while destroy zeroes its length and returns a closing object to init.
 */
using System;
using System.Runtime.InteropServices;

namespace valdario
{
  // public interface for Key/Value
  public class KeyValue : Disposable
  {
    internal FT.FTKeyValue kv;

    public KeyValue() : base("KeyValue") {
      this.kv = new FT.FTKeyValue();
    }

    // create a key value representation for a particular set of keys (in a segmented array) within an entity
    public virtual void set(Entity entity, int keyID, uint numSegments)
    {
      lock (SyncStatus) { 

      if (entity == null)
	throw new TorsaRiaException(this, Error.invalidEntity, "null entity");
      internalName = "ClassID=" + entity.ec.id + ",keyID=" + keyID + ",numSegments=" + numSegments;
      checkStatus(Status.init);

      Error e;
      // The array is pinned so the native call gets a fixed address starting at dataStart; the
      // handle is freed in finally even if the call throws.
      GCHandle pinnedData = GCHandle.Alloc(entity.data, GCHandleType.Pinned);
      IntPtr toPass = Marshal.UnsafeAddrOfPinnedArrayElement(entity.data, (int)entity.dataStart);
      try {
	e = (Error) FT.MakeKeyValue((int)entity.ec.id, toPass, keyID, (int)numSegments, this.kv);
      } finally {
	pinnedData.Free();
      }
      // Any non-OK code throws here, leaving the status as it was before the call.
      if (e != valdario.Error.OK)
	throw new TorsaRiaException(this, e);
      st = Status.running;
      }
    }

    internal override void destroy()
    {
      apiTrace(true);
      try {
	this.kv.len = 0;
	if (st == Status.closing) st = Status.init;
      }
      finally
	{
	  apiTrace(false);
	}
    }
  }
}
