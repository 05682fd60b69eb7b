/*
 * Covers reading and writing Entity fields of each kind: strings, integers, doubles, enum values
 * by name or by number, array elements, nested struct and union fields, as well as cloning,
 * building from raw bytes, clearing, the text dump and the errors raised for bad values, indexes
 * and types.
 */
using valdario;
using Xunit;

namespace valdario.Tests
{
    [Collection("Lib")]
    public class EntityTests
    {
        /// <summary>
        /// Builds an Order with one field of each kind set; every test starts from its own fresh
        /// instance.
        /// </summary>
        static Entity order()
        {
            Entity e = new Entity("Order");
            e.setFieldString("Instrument", "ABC");
            e.setFieldLong("OrderID", 7);
            e.setFieldString("Side", "SELL");
            e.setFieldDouble("Quantity", 2.5);
            // The middle argument is the array index, so this sets element 2 of Levels to -3.
            e.setFieldLong("Levels", 2, -3);
            return e;
        }

        [Fact]
        public void setThenGetEachKindOfField()
        {
            Entity e = order();
            Assert.Equal("ABC", e.getFieldString("Instrument"));
            Assert.Equal(7, e.getFieldLong("OrderID"));
            Assert.Equal(2.5, e.getFieldDouble("Quantity"));
            Assert.Equal("SELL", e.getFieldString("Side"));
            // An enum field reads as its name through getFieldString and as its number through
            // getFieldLong; SELL is 1.
            Assert.Equal(1, e.getFieldLong("Side"));
            // A digit string is taken as the enum number, so "0" selects BUY.
            e.setFieldString("Side", "0");
            Assert.Equal("BUY", e.getFieldString("Side"));
            Assert.Equal(-3, e.getFieldLong("Levels", 2));
            Assert.Equal(0, e.getFieldLong("Levels", 0));
            // An index on a string field reads one character as its code, here 'B' at index 1.
            Assert.Equal((long)'B', e.getFieldLong("Instrument", 1));
            // bytes is the raw storage, with the string followed by a zero byte.
            Assert.Equal(new byte[] { (byte)'A', (byte)'B', (byte)'C', 0 }, e.bytes.Take(4));
            Entity q = new Entity("Quote");
            // 0x100000005 needs more than 32 bits, so this checks that Stamp keeps the high part.
            q.setFieldLong("Stamp", 0x100000005);
            Assert.Equal(0x100000005, q.getFieldLong("Stamp"));
        }

        [Fact]
        public void nestedStructsSharedCopiedAndSet()
        {
            Entity e = order();
            // With its default argument getFieldEntity returns a view that shares the parent's
            // bytes, so writes through it change the parent.
            e.getFieldEntity("Limit").setFieldLong("Mantissa", 995);
            Assert.Equal(995, e.getFieldEntity("Limit", false).getFieldLong("Mantissa"));
            // Passing false returns a separate copy; its changes reach the parent only through
            // setFieldEntity.
            Entity copy = e.getFieldEntity("Limit", false);
            copy.setFieldLong("Exponent", -2);
            Assert.Equal(0, e.getFieldEntity("Limit").getFieldLong("Exponent"));
            e.setFieldEntity("Limit", copy);
            Assert.Equal(-2, e.getFieldEntity("Limit").getFieldLong("Exponent"));
            e.getFieldEntity("Extra").setFieldDouble("AsDouble", 1.0);
            // AsDouble and AsLong overlay the same union bytes, so AsLong reads back part of the
            // double's bit pattern; only the low 32 bits are compared.
            Assert.Equal(BitConverter.DoubleToInt64Bits(1.0) & 0xffffffff, e.getFieldEntity("Extra").getFieldLong("AsLong") & 0xffffffff);
        }

        [Fact]
        public void cloneBytesClearAndDump()
        {
            Entity e = order();
            Entity clone = (Entity)e.Clone();
            // A clone owns its bytes: it isn't shared, and clearing the original below leaves it
            // intact.
            Assert.False(clone.isShared);
            Assert.Equal(e.bytes, clone.bytes);
            // Built from class ID 1001 and the byte buffer at offset 0, the entity reads its
            // fields from those bytes.
            Entity fromBytes = new Entity(1001, null, e.bytes, 0);
            Assert.Equal("ABC", fromBytes.getFieldString("Instrument"));
            e.clear();
            // clear zeroes all 56 bytes of the Order.
            Assert.Equal(new byte[56], e.bytes);
            Assert.Equal("ABC", clone.getFieldString("Instrument"));
            // The dump indents each level by four spaces, shows an enum as number = name, starts a
            // nested struct on its own line and names array elements by index.
            string dump = clone.ToString(true, 0);
            Assert.StartsWith("entity ", dump);
            Assert.Contains("    Instrument = ABC", dump);
            Assert.Contains("    Side = 1 = SELL", dump);
            Assert.Contains("    Limit = " + Environment.NewLine + "        Mantissa = 0", dump);
            Assert.Contains("    Levels[2] = -3", dump);
        }

        [Fact]
        public void wrongValuesIndexesAndTypesThrow()
        {
            Entity e = order();
            // Range checks follow the field type: 70000 doesn't fit a short, -1 doesn't fit an
            // unsigned char, and 12 characters are more than Instrument's 11.
            LibFixture.throws(Error.typeMismatch, () => e.setFieldLong("Levels", 0, 70000));
            LibFixture.throws(Error.typeMismatch, () => e.setFieldLong("Flag", -1));
            LibFixture.throws(Error.typeMismatch, () => e.setFieldString("Instrument", "ABCDEFGHIJKL"));
            // Levels has 3 elements, so index 3 is out of range.
            LibFixture.throws(Error.invalidArgument, () => e.getFieldLong("Levels", 3));
            LibFixture.throws(Error.invalidArgument, () => e.setFieldString("Side", "HOLD"));
            LibFixture.throws(Error.invalidFieldType, () => e.setFieldDouble("OrderID", 1.5));
            LibFixture.throws(Error.invalidFieldType, () => e.getFieldEntity("OrderID"));
            LibFixture.throws(Error.noSuchField, () => e.getFieldLong("NoSuchField"));
            // The rejected string set left Instrument as it was.
            Assert.Equal("ABC", e.getFieldString("Instrument"));
        }
    }
}
