using LanleLin;
using UnityEngine;
using Xunit;

public class ConvertTests
{
    private static Color32[] Fill(int count, Color32 color)
    {
        var pixels = new Color32[count];
        for (int i = 0; i < count; i++) pixels[i] = color;
        return pixels;
    }

    private static bool Ink(byte[] bits, int x, int y) => (bits[(y * 128 + x) >> 3] & (1 << ((y * 128 + x) & 7))) != 0;

    private static int Count(byte[] bits)
    {
        int n = 0;
        for (int i = 0; i < 128 * 64; i++) if ((bits[i >> 3] & (1 << (i & 7))) != 0) n++;
        return n;
    }

    [Fact]
    public void CellsThePictureNeverTouchesStayEmpty()
    {
        // a black 16 x 16 picture at scale 1, centred on (64, 32): cells 56..71 x 24..39
        byte[] bits = NameTagTool.Convert(Fill(256, new Color32(0, 0, 0, 255)), 16, 16, 64, 32, 1f, 0.5f, false, false);
        Assert.Equal(1024, bits.Length);
        Assert.Equal(256, Count(bits));
        Assert.True(Ink(bits, 56, 24) && Ink(bits, 71, 39));
        Assert.False(Ink(bits, 55, 24) || Ink(bits, 72, 39) || Ink(bits, 56, 40));
    }

    [Fact]
    public void TransparentPixelsGiveNoInk()
    {
        byte[] bits = NameTagTool.Convert(Fill(256, new Color32(0, 0, 0, 0)), 16, 16, 64, 32, 1f, 0.5f, true, false);
        Assert.Equal(0, Count(bits));
    }

    [Fact]
    public void DarknessMovesTheThreshold()
    {
        // level 0.7: light at darkness 50, ink at 95 (0.7 - 0.45 < 0.5), none at 5
        var grey = Fill(256, new Color32(178, 178, 178, 255));
        Assert.Equal(0, Count(NameTagTool.Convert(grey, 16, 16, 64, 32, 1f, 0.5f, false, false)));
        Assert.Equal(256, Count(NameTagTool.Convert(grey, 16, 16, 64, 32, 1f, 0.95f, false, false)));
    }

    [Fact]
    public void InvertSwapsInkAndPaper()
    {
        var white = Fill(256, new Color32(255, 255, 255, 255));
        Assert.Equal(0, Count(NameTagTool.Convert(white, 16, 16, 64, 32, 1f, 0.5f, false, false)));
        Assert.Equal(256, Count(NameTagTool.Convert(white, 16, 16, 64, 32, 1f, 0.5f, false, true)));
    }

    [Fact]
    public void ShadingSpreadsTheErrorAndWithoutItALevelAboveTheThresholdGivesNoInk()
    {
        // level just above 0.5: no ink without shading; about half the cells with it
        var grey = Fill(256, new Color32(140, 140, 140, 255));
        Assert.Equal(0, Count(NameTagTool.Convert(grey, 16, 16, 64, 32, 1f, 0.5f, false, false)));
        int shaded = Count(NameTagTool.Convert(grey, 16, 16, 64, 32, 1f, 0.5f, true, false));
        Assert.InRange(shaded, 100, 140);
    }
}
