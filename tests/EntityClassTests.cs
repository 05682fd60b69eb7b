/*
 * Checks the entity classes loaded from test.dict: lookup by name and by numeric ID, the byte
 * layout of the Order struct with its nested enum, union and struct classes, a class resolved by
 * name alone, and the results for unknown names, IDs and a second dictionary load.
 */
using valdario;
using Xunit;

namespace valdario.Tests
{
    [Collection("Lib")]
    public class EntityClassTests
    {
        [Fact]
        public void classesOfTheDictionaryByNameAndByID()
        {
            EntityClass order = EntityClass.getEntityClass("Order");
            // Name and ID lookups return the same EntityClass instance, which ties ID 1001 to
            // Order.
            Assert.Same(order, EntityClass.getEntityClass(1001));
            Assert.Equal(EntityClassType.STRUCT, order.type);
            Assert.Equal(56u, order.dataSize);
            // Each field is rendered as "name type offset size count"; fields whose type is
            // another class show NONE. Instrument holds 11 elements in 12 bytes, Levels 3 shorts
            // in 6 bytes at 48, and Flag's single byte at 54 ends the 56-byte class.
            string[] layout = order.entityFields.Select(f => f.name + " " + f.type + " " + f.offset + " " + f.dataSize + " " + f.numElements).ToArray();
            Assert.Equal(new[] { "Instrument STRING 0 12 11", "OrderID LONG 12 4 1", "Side NONE 16 4 1", "Limit NONE 20 8 1",
                "Extra NONE 32 8 1", "Quantity DOUBLE 40 8 1", "Levels SHORT 48 6 3", "Flag UCHAR 54 1 1" }, layout);
            Assert.Equal(EntityClassType.ENUM, order.getEntityField("Side").entityClass.type);
            Assert.Equal(new[] { "BUY", "SELL" }, order.getEntityField("Side").entityClass.entityFields.Select(f => f.name));
            EntityClass value = order.getEntityField("Extra").entityClass;
            Assert.Equal(EntityClassType.UNION, value.type);
            // Every member of the union starts at offset 0, so all of them overlay the same bytes.
            Assert.All(value.entityFields, f => Assert.Equal(0u, f.offset));
            EntityClass price = order.getEntityField("Limit").entityClass;
            Assert.Equal(8u, price.dataSize);
            Assert.Equal(4u, price.getEntityField("Exponent").offset);
        }

        [Fact]
        public void gidpSkeletonHoldsTheClassParams()
        {
            EntityClass sib = EntityClass.getEntityClass("SIB_DESC_CLASS_PARAMS");
            Assert.NotNull(sib);
            Assert.Equal(146u, sib.dataSize);
            Assert.Equal(63u, sib.getEntityField("EntityName").numElements);
            Assert.Equal(4u, sib.getEntityField("EntityName").offset);
        }

        [Fact]
        public void unknownClassesAndLateLoading()
        {
            Assert.Null(EntityClass.getEntityClass("NoSuchClass"));
            Assert.Null(EntityClass.getEntityClass(4242));
            // An ID paired with a name that doesn't match it gives null rather than the class of
            // that ID.
            Assert.Null(EntityClass.getEntityClass(1001, "Price"));
            LibFixture.throws(Error.noSuchEntityClass, () => new Entity("NoSuchClass"));
            // Loading classes after Lib.start has run throws invalidStatus.
            LibFixture.throws(Error.invalidStatus, () => Lib.lib.loadEntityClasses(AppContext.BaseDirectory, "test.dict"));
        }
    }
}
