/*
 * Checks ordering and equality of Revision, TimeStamp and TransactionID. Revision and TimeStamp
 * compare field by field from the first, and equal fields give equal values, as they do for
 * TransactionID.
 */
using valdario;
using Xunit;

namespace valdario.Tests
{
    public class RevisionTimeStampTests
    {
        [Fact]
        public void orderingAndEquality()
        {
            // An earlier field decides before later ones, so 3.0.9 sorts before 3.1.0.
            Assert.Equal(-1, new Revision(3, 0, 9).CompareTo(new Revision(3, 1, 0)));
            Assert.Equal(1, new Revision(4, 0, 0).CompareTo(new Revision(3, 9, 9)));
            Assert.Equal(0, new Revision(3, 1, 2).CompareTo(new Revision(3, 1, 2)));
            Assert.Equal(new Revision(3, 1, 2), new Revision(3, 1, 2));
            // CompareTo with anything but a Revision throws ArgumentException, whereas Equals just
            // returns false.
            Assert.Throws<ArgumentException>(() => new Revision(1, 0, 0).CompareTo("1.0.0"));
            Assert.False(new Revision(1, 0, 0).Equals("1.0.0"));
            Assert.Equal(-1, new TimeStamp(10, 9).CompareTo(new TimeStamp(11, 0)));
            Assert.Equal(1, new TimeStamp(10, 2).CompareTo(new TimeStamp(10, 1)));
            Assert.Equal(0, new TimeStamp(uint.MaxValue, 0).CompareTo(new TimeStamp(uint.MaxValue, 0)));
            // Seconds compare as unsigned, so uint.MaxValue sorts after 0.
            Assert.Equal(-1, new TimeStamp(0, 0).CompareTo(new TimeStamp(uint.MaxValue, 0)));
            Assert.Equal(new TimeStamp(10, 2), new TimeStamp(10, 2));
            // The two fields are not interchangeable: swapping them gives a different stamp.
            Assert.NotEqual(new TimeStamp(10, 2), new TimeStamp(2, 10));
            Assert.Equal(new TransactionID(1, 2, 3, new TimeStamp(4, 5)), new TransactionID(1, 2, 3, new TimeStamp(4, 5)));
        }
    }
}
