/*
 * Checks NameTagTool.Convert, which turns a picture's Color32 pixels into the name drawing's
 * packed one-bit cells. Each test fills a small picture with one colour and then counts or locates
 * the inked cells. Going by the test names and comments, each call passes the pixels, their width
 * and height, a centre cell, a scale and a darkness, then two switches for shading and invert.
 */
using System.Linq;
using LanleLin;
using UnityEngine;
using Xunit;

public class ConvertTests
{
    private static Color32[] Fill(int count, Color32 color) => Enumerable.Repeat(color, count).ToArray();

    // cell index = y * 128 + x
    private static bool Ink(byte[] bits, int index) => (bits[index >> 3] & (1 << (index & 7))) != 0;

    /// <summary>
    /// Every one of the 8192 cells is tested, so ink anywhere in the result is counted.
    /// </summary>
    private static int Count(byte[] bits) => Enumerable.Range(0, 128 * 64).Count(i => Ink(bits, i));

    [Fact]
    public void CellsThePictureNeverTouchesStayEmpty()
    {
        // a light grey 16 x 16 picture at scale 1, centred on (64, 32), covers cells 56..71 x 24..39;
        // darkness and shading reach no cell beyond it
        byte[] bits = NameTagTool.Convert(Fill(256, new Color32(245, 245, 245, 255)), 16, 16, 64, 32, 1f, 0.95f, true, false);
        // 128 x 64 cells at one bit each make 1024 bytes.
        Assert.Equal(1024, bits.Length);
        int inside = 0;
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 128; x++)
                if (x >= 56 && x < 72 && y >= 24 && y < 40) inside += Ink(bits, y * 128 + x) ? 1 : 0;
                else Assert.False(Ink(bits, y * 128 + x), $"ink at {x}, {y}");
        // Without this, a result with no ink at all would pass the loop above.
        Assert.True(inside > 0);
    }

    [Fact]
    public void TransparentPixelsGiveNoInk()
    {
        // The colour is black but fully transparent, and shading is on, so neither the dark colour
        // nor spread error may produce ink.
        byte[] bits = NameTagTool.Convert(Fill(256, new Color32(0, 0, 0, 0)), 16, 16, 64, 32, 1f, 0.5f, true, false);
        Assert.Equal(0, Count(bits));
    }

    [Fact]
    public void DarknessMovesTheThreshold()
    {
        // level 0.7: light at darkness 50, ink at 95 (0.7 - 0.45 < 0.5), none at 5
        var grey = Fill(256, new Color32(178, 178, 178, 255));
        Assert.Equal(0, Count(NameTagTool.Convert(grey, 16, 16, 64, 32, 1f, 0.5f, false, false)));
        // 256 is every pixel of the 16 x 16 picture, since at scale 1 each pixel lands on its own
        // cell.
        Assert.Equal(256, Count(NameTagTool.Convert(grey, 16, 16, 64, 32, 1f, 0.95f, false, false)));
    }

    [Fact]
    public void InvertSwapsInkAndPaper()
    {
        var white = Fill(256, new Color32(255, 255, 255, 255));
        Assert.Equal(0, Count(NameTagTool.Convert(white, 16, 16, 64, 32, 1f, 0.5f, false, false)));
        // White is never inked by itself, yet with the last switch on, all 256 cells are inked.
        Assert.Equal(256, Count(NameTagTool.Convert(white, 16, 16, 64, 32, 1f, 0.5f, false, true)));
    }

    [Fact]
    public void ShadingSpreadsTheErrorAndWithoutItALevelAboveTheThresholdGivesNoInk()
    {
        // level just above 0.5: no ink without shading; about half the cells with it
        var grey = Fill(256, new Color32(140, 140, 140, 255));
        Assert.Equal(0, Count(NameTagTool.Convert(grey, 16, 16, 64, 32, 1f, 0.5f, false, false)));
        int shaded = Count(NameTagTool.Convert(grey, 16, 16, 64, 32, 1f, 0.5f, true, false));
        // The range allows for the exact pattern the spread error leaves, which is roughly half of
        // the 256 cells.
        Assert.InRange(shaded, 100, 140);
    }
}
