/*
 * Checks CaptionStyle: a named look from Looks applies and matches only the fields it sets, and
 * Clone gives an independent copy that Same compares. Rolls needs Roll true and more than one
 * line, and FontSize scales with the shorter side of the frame.
 */
using LorlaRa.Editor;
using Xunit;

namespace LorlaRa.Tests;

public class CaptionStyleTests
{
    [Fact]
    public void ALookSetsOnlyItsOwnFields()
    {
        var style = new CaptionStyle { Font = "Arial", Size = 7, Lines = 1, Bold = false, Centered = false };
        var look = CaptionStyle.Looks.Single(l => l.Name == "Purple box");
        Assert.False(look.Matches(style));
        look.Apply(style);
        Assert.True(look.Matches(style));
        // The look sets placement, background, box color and opacity, bold and centering. Font,
        // size and lines stay as they were.
        Assert.Equal((Placement.OnVideo, Background.Box, "6E56CF", 0.95, true, true), (style.Placement, style.Background, style.BoxColor, style.BoxOpacity, style.Bold, style.Centered));
        Assert.Equal(("Arial", 7.0, 1), (style.Font, style.Size, style.Lines));
        style.Font = "Georgia";
        // Matches ignores fields the look doesn't set, so a new Font still matches, but a changed
        // TextColor no longer does.
        Assert.True(look.Matches(style));
        style.TextColor = "FFD60A";
        Assert.False(look.Matches(style));
    }

    [Fact]
    public void ACloneIsTheSameUntilEdited()
    {
        var style = new CaptionStyle { Roll = true, ClearAfter = 2 };
        var copy = style.Clone();
        Assert.True(copy.Same(style));
        copy.ClearAfter = 3;
        Assert.False(copy.Same(style));
        Assert.Equal(2, style.ClearAfter);
    }

    [Theory]
    [InlineData(null, 2, false)]
    [InlineData(true, 2, true)]
    [InlineData(true, 1, false)]
    [InlineData(false, 3, false)]
    public void OnlyAStyleOfSeveralRowsRolls(bool? roll, int lines, bool rolls) =>
        Assert.Equal(rolls, new CaptionStyle { Roll = roll, Lines = lines }.Rolls);

    [Theory]
    [InlineData(1920, 1080, 5.5, 59)]
    [InlineData(720, 1280, 5.5, 40)]
    [InlineData(1280, 720, 10, 72)]
    public void FontSizeIsAShareOfTheShorterSide(double w, double h, double size, double pt) =>
        Assert.Equal(pt, new CaptionStyle { Size = size }.FontSize(w, h));
}
