using NorveRio.Pos.Printing;
using Xunit;

namespace NorveRio.Tests.Printing;

public class TextLayoutTests
{
    [Fact]
    public void PaddingCountsUtf8Bytes()
    {
        // "Beløp" is five characters but six UTF-8 bytes, because ø takes two.
        Assert.Equal(6, TextLayout.ByteLength("Beløp"));
        // 13 minus 6 bytes leaves seven spaces of padding.
        Assert.Equal("       Beløp", TextLayout.LeftPad("Beløp", 13));
        // Text wider than the width comes back whole, not cut.
        Assert.Equal("toolong", TextLayout.LeftPad("toolong", 3));
        // 48 minus 6 label bytes minus 5 amount bytes leaves 37 spaces.
        Assert.Equal("Beløp" + new string(' ', 37) + "10.00", TextLayout.CenterPad("Beløp", "10.00", 48));
        // The given left width stands in for the label's measured bytes.
        Assert.Equal("Beløp" + new string(' ', 38) + "10.00", TextLayout.CenterPad("Beløp", 5, "10.00", 48));
        // When the parts overfill the width, one space still separates them.
        Assert.Equal("abc 123", TextLayout.CenterPad("abc", "123", 4));
    }

    [Fact]
    public void LongLinesWrapAtWordsWithinTheWidth()
    {
        var output = ReceiptJobTests.Render(p => p.PrintLongLine("en to tre fire femtiseksti", 8));
        // A word longer than the width is split at the width.
        Assert.Equal("en to\ntre fire\nfemtisek\nsti\n", output);
        Assert.Equal("", ReceiptJobTests.Render(p => p.PrintLongLine("", 8)));
    }

    [Fact]
    public void GapEndsTheRightBlockAtTheLastColumn()
    {
        var printer = PrinterFactory.Create("", new BufferByteSink());
        Assert.Equal(48, ("Produkt" + printer.Gap("Produkt", 28)).Length + 28);
        // A left part running past the right block still gets one space.
        Assert.Equal(" ", printer.Gap(new string('x', 30), 28));
    }
}
