using Xunit;

namespace PelbeTec.Tests
{
    /// <summary>
    /// Types 5 (ScaleCWM4) and 6 (ScaleWM_Nano) against the ishida stand-in, and ProdFormatter,
    /// whose settings are shared by every instance.
    /// </summary>
    public class IshidaTests : ScaleTestBase
    {
        [Fact]
        public void SendPluWithDiscountAndFontLayout()
        {
            var ishida = StandIn("ishida");
            Scale scale = Open(ishida, 5);
            SetPlu(scale, 1, 7, "Молоко пастеризованное", 1999, 0, "Состав: молоко");
            scale.pluName2 = "<P=250320241430>";
            scale.pluDiscountPrice = 150;
            // Name in font 2 (code 08), 3 rows of 10 characters; ingredients in font 0, 20 wide.
            scale.IShidaFontAttrs(false, 2, 3, 10, 0, 2, 20);
            scale.SendPlu();
            // The shelf-life marker is cut out of the name and goes ahead as message 1.
            Assert.Equal("ISHIDA cmd=8 f1=1 f2=\"25.03.202414:30\"", Line(ishida, "ISHIDA cmd=8"));
            Assert.Equal("ISHIDA cmd=1 f1=7 f2=0 f10=0 f11=0 f18=0 f28=1 "
                         + "f58=\"\\x0d\\x08Молоко\\x0d\\x08пастеризо\\x0d\\x08ванноеСостав: молоко\" "
                         + "f59=0 f60=1999 f61=0 f62=4 f63=150 f66=0 f70=0 f78=0 f79=0", Line(ishida, "ISHIDA cmd=1"));
            // A first word longer than the row is cut at the row's width.
            scale.pluName1 = "Пастеризованное молоко";
            scale.SendPlu();
            Assert.Contains(" f58=\"\\x0d\\x08Пастеризов\\x0d\\x08анное\\x0d\\x08 молокоСостав: молоко\" ", Line(ishida, "ISHIDA cmd=1"));
        }

        [Fact]
        public void SendPluLaysOutTheNameWithProdFormatter()
        {
            var ishida = StandIn("ishida");
            Scale scale = Open(ishida, 6);
            SetPlu(scale, 1, 7, "\x08\x03Сыр российский\rвесовой высшего сорта", 45000, 0, "Состав");
            scale.SendPlu();
            Assert.Contains(" f58=" + new ProdFormatter().MakeCommodityName(scale.pluName1 + " ") + " f59=0 f60=45000 ",
                            Line(ishida, "ISHIDA cmd=1"));
        }

        [Fact]
        public void ProdFormatterLaysOutTheName()
        {
            ProdFormatter formatter = new ProdFormatter();
            try
            {
                // The first two characters pick the fonts: the line before 0x0d prints in the first.
                Assert.Equal("\"\\x0d\\x08 Сыр российский\\x0d\\x03  \\x0d\\x03 весовой высшего сорта производитель Алтай\"",
                             formatter.MakeCommodityName("\x08\x03Сыр российский\rвесовой высшего сорта производитель Алтай"));
                Assert.Equal("\"\\x0d\\x03 ---\"", formatter.MakeCommodityName("ab"));

                // A break in a short name still ends the first line; the second font code's width
                // (20x10: 33) holds after the break.
                Assert.Equal("\"\\x0d\\x08 Сыр\\x0d\\x03  \\x0d\\x03 весовой\"", formatter.MakeCommodityName("\x08\x03Сыр\rвесовой"));
                Assert.EndsWith("\\x0d\\x08 производитель Алтай\"",
                                formatter.MakeCommodityName("\x03\x08Сыр\rвесовой высшего сорта производитель Алтай"));
                Assert.Equal("\"\\x0d\\x03  \"", formatter.MakeCommodityName("   "));

                // 20 characters a line and at most 2 lines, wrapped at a space and stretched; a name
                // without font codes keeps its first letters, and a last single letter is printed.
                formatter.SetFontAttrs(20, 2, 33, 3, 23, 2, 1);
                string name = "Сыр российский весовой высшего сорта производитель";
                Assert.Equal("\"\\x0d\\x03 Сыр       российский\\x0d\\x03 весовой      высшего\"", formatter.MakeCommodityName(name));
                Assert.Equal("\"\\x0d\\x03 абвгдежзийабвгдежзий\\x0d\\x03 к\"", formatter.MakeCommodityName("абвгдежзийабвгдежзийк"));
                // Values out of range keep the settings; 0 turns word wrap off.
                formatter.SetFontAttrs(5, 11, 33, 3, 23, 2, 0);
                Assert.Equal("\"\\x0d\\x03 Сыр российский весов\\x0d\\x03 ой высшего сорта про\"", formatter.MakeCommodityName(name));
            }
            finally
            {
                formatter.SetFontAttrs(45, 4, 33, 3, 23, 2, 1);
            }
        }
    }
}
