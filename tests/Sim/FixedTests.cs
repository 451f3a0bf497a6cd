using Xunit;

namespace Tests.Sim
{
    /// <summary>The sim's 16.16 fixed point: products, quotients, lengths and angles (degrees in 16.16).</summary>
    public class FixedTests
    {
        [Fact]
        public void ProductsQuotientsAndLengths()
        {
            Assert.Equal(-3 * Fixed.One, Fixed.Mul16(Fixed.FromInt(-2), Fixed.FromInt(1) + Fixed.Half));
            Assert.Equal(Fixed.One / 4, Fixed.Div16(Fixed.One, 4 * Fixed.One));
            Assert.Equal(0, Fixed.Div16(5, 0));
            // A numerator past 2^46 divides its integer part through rather than overflowing.
            Assert.Equal((1L << 50) / 3 << 16, Fixed.Div16L(1L << 50, 3));
            Assert.Equal(5L * Fixed.One, Fixed.Length16(Fixed.FromInt(3), Fixed.FromInt(-4), 0));
            FixVec v = new FixVec(Fixed.FromInt(1), Fixed.FromInt(2), Fixed.FromInt(-3));
            Assert.Equal(Fixed.FromInt(1 + 4 - 9) + 0L, FixVec.Dot(v, new FixVec(Fixed.FromInt(1), Fixed.FromInt(2), Fixed.FromInt(3))));
            Assert.Equal(new FixVec(0, Fixed.One, 0), -(new FixVec(0, -Fixed.One, 0)));
        }

        [Fact]
        public void AnglesKeepTheirQuadrants()
        {
            Assert.Equal(Fixed.One, Fixed.Sin(Fixed.Deg180 / 2));
            Assert.Equal(-Fixed.One, Fixed.Cos(Fixed.Deg180 - Fixed.Deg360));
            Assert.InRange(Fixed.Atan2(Fixed.One, -Fixed.One), 135 * Fixed.One - 2, 135 * Fixed.One + 2);
            Assert.InRange(Fixed.Atan2(-Fixed.One, -Fixed.One), -135 * Fixed.One - 2, -135 * Fixed.One + 2);
            Assert.Equal(Fixed.Deg180, Fixed.Heading(0, -5));
            Assert.Equal(-(Fixed.Deg180 >> 1), Fixed.Heading(-5, 0));
        }
    }
}
