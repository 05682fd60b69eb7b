/*
 * Checks that KeyValue copies the key fields of an entity into its buffer, and that a Mask accepts
 * only the fields of its own class and fails cleanly on an unknown class.
 */
using valdario;
using Xunit;

namespace valdario.Tests
{
    [Collection("Lib")]
    public class KeyMaskTests
    {
        [Fact]
        public void keyValueHoldsTheKeyBytes()
        {
            Entity e = new Entity("Order");
            e.setFieldString("Instrument", "XY");
            e.setFieldLong("OrderID", 0x01020304);
            KeyValue kv = new KeyValue();
            // Two segments of key 1 are copied: Instrument's 12 bytes then OrderID's 4, so len is
            // 12 + 4 = 16.
            kv.set(e, 1, 2);
            Assert.Equal(16, kv.kv.len);
            Assert.Equal(new byte[] { (byte)'X', (byte)'Y', 0 }, kv.kv.buffer.Take(3));
            // OrderID is stored with its lowest byte first.
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, kv.kv.buffer.Skip(12).Take(4));
            KeyValue first = new KeyValue();
            first.set(e, 1, 1);
            Assert.Equal(12, first.kv.len);
            // Key ID 9, or two segments of key 2, throw invalidArgument.
            LibFixture.throws(Error.invalidArgument, () => new KeyValue().set(e, 9, 1));
            LibFixture.throws(Error.invalidArgument, () => new KeyValue().set(e, 2, 2));
        }

        [Fact]
        public void maskAcceptsOnlyFieldsOfItsClass()
        {
            Mask m = new Mask("Order");
            m.addSegment("Quantity");
            LibFixture.throws(Error.noSuchField, () => m.addSegment("Price"));
            m.Dispose();
            LibFixture.throws(Error.noSuchEntityClass, () => new Mask(4242));
            // Forcing a collection runs the finalizer of the Mask whose constructor threw.
            GC.Collect();
            GC.WaitForPendingFinalizers(); // the mask that never was must not crash its finalizer
        }
    }
}
