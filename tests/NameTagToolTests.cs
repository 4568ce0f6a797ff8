/*
 * Drives the NPC name tag tool through scripted Player commands and checks the element trees it
 * shows and the tags it saves. Each Import command is followed by the path the import dialog
 * returns. Shot reads a saved tag back as cells, and Box and Count measure its ink. Every cell
 * position asserted follows from fitting the picture's size into 128 x 64.
 */
using System.IO;
using Xunit;
using static Player;

// The NPC skin preview's name tag tool, played through the game: the drawing shows the 128 x 64
// cells at 256 x 128, so a cell is two surface pixels. Saved ink is black on white.
public class NameTagToolTests
{
    // 64 x 64, black on the left half: fitted into the tag it covers cells 32..95
    private static readonly string Halves = Picture("tag.png", 64, 64, (x, y) => x < 32 ? Black : White);
    private const string Import = "npc click Import photo";

    /// <summary>
    /// Saved tags are black on white, so a zero red channel marks an inked cell.
    /// </summary>
    private static bool Ink(UnityEngine.Color32 c) => c.r == 0;

    [Fact]
    public void ImportShowsALivePreviewWithItsControls()
    {
        string text = Path.Combine(Folder, "tag.txt"), over = Padded(Halves, "tag-over.png", 20L * 1024 * 1024 + 1);
        File.WriteAllText(text, "not a picture");
        string before = Shows(Play(Import, Halves, "npc click Cancel", "npc show"))[0];
        // After the open preview is shown and cancelled, an unreadable file, a file one byte over
        // 20 MB and an empty path are imported in turn. None may reopen the preview, so the last
        // show must match the baseline.
        string[] shows = Shows(Play(Import, Halves, "npc show", "npc click Cancel", Import, text, Import, over, Import, "", "npc show"));
        Assert.Contains("Button \"Import photo\" disabled", shows[0]);
        Assert.Contains("    Image\n      VisualElement hidden\n      VisualElement\n        Image\n", shows[0]);
        Assert.Contains("    VisualElement\n      SliderInt \"Size %\" = 100\n      SliderInt \"Darkness\" = 50\n      Toggle \"Shading (for photos)\" = True\n"
            + "      Toggle \"Invert colours\" = False\n      VisualElement\n        Button \"Rotate 90°\"\n        Button \"Confirm\"\n        Button \"Cancel\"\n", shows[0]);
        Assert.Equal(before, shows[1]);
    }

    [Fact]
    public void DragWheelAndEachControlRenderThePreviewAgain()
    {
        string grey = Picture("grey.png", 64, 64, (x, y) => new UnityEngine.Color32(178, 178, 178, 255));
        string light = Picture("light.png", 64, 64, (x, y) => new UnityEngine.Color32(140, 140, 140, 255));
        // A drag of 20 surface pixels to the right moves the picture 10 cells, so the black half
        // at 32..63 becomes 42..73.
        string output = Play(Import, Halves, "npc drag 128 64 148 64", "npc click Confirm", "npc save tag-moved.png",
            Import, Halves, "npc wheel 128 64 -1", "npc show", "npc set Size % 50", "npc click Confirm", "npc save tag-small.png",
            Import, Halves, "npc set Invert colours true", "npc click Confirm", "npc save tag-inverted.png",
            Import, grey, "npc set Darkness 95", "npc click Confirm", "npc save tag-dark.png",
            Import, light, "npc set Shading (for photos) false", "npc click Confirm", "npc save tag-flat.png");
        Assert.Equal((42, 0, 73, 63), new Shot("tag-moved.png").Box(Ink));
        // One wheel step of -1 raises the size from 100 to 105.
        Assert.Contains("SliderInt \"Size %\" = 105", Shows(output)[0]);
        // At 50 % the picture is 32 x 32 cells centred in the tag, spanning x 48..79 and y 16..47,
        // and its black half ends at 63.
        Assert.Equal((48, 16, 63, 47), new Shot("tag-small.png").Box(Ink));
        Assert.Equal((64, 0, 95, 63), new Shot("tag-inverted.png").Box(Ink));
        Assert.True(new Shot("tag-dark.png").Count(Ink) > 2800);
        // With shading off, the uniform 140 grey must leave no ink at all.
        Assert.Equal(0, new Shot("tag-flat.png").Count(Ink));
    }

    [Fact]
    public void RotateTurnsThePictureAQuarter()
    {
        Play(Import, Halves, "npc click Rotate 90°", "npc click Confirm", "npc save tag-turned.png");
        // The black left half ends up across the top, at cells y 0..31 over the full 32..95 width,
        // which is a clockwise quarter turn.
        Assert.Equal((32, 0, 95, 31), new Shot("tag-turned.png").Box(Ink));
    }

    [Fact]
    public void ConfirmPutsThePreviewIntoTheDrawingWithUndo()
    {
        // the pen inks the cell at surface (10, 10) first
        string output = Play("npc drag 10 10 10 10", Import, Halves, "npc click Confirm", "npc show", "npc save tag-confirmed.png",
            "npc click Undo", "npc save tag-undone.png");
        Assert.Contains("drawing changed", output[output.IndexOf("dialog:")..]);
        string show = Shows(output)[0];
        Assert.Contains("Button \"Import photo\"\n", show);
        Assert.Contains("    VisualElement hidden\n      SliderInt", show);
        Assert.DoesNotContain("VisualElement\n        Image", show);
        // The earlier pen cell at (5, 5) lies outside this box, so Confirm replaces the whole
        // drawing instead of adding to it; Undo must bring that cell back alone.
        Assert.Equal((32, 0, 63, 63), new Shot("tag-confirmed.png").Box(Ink));
        Assert.Equal((5, 5, 5, 5), new Shot("tag-undone.png").Box(Ink));
    }

    [Fact]
    public void CancelLeavesTheInkAsItWas()
    {
        string output = Play("npc drag 10 10 10 10", Import, Halves, "npc drag 100 60 120 60", "npc click Cancel", "npc show", "npc save tag-kept.png");
        string show = Shows(output)[0];
        Assert.Contains("Button \"Import photo\"\n", show);
        Assert.Contains("    VisualElement hidden\n      SliderInt", show);
        Assert.DoesNotContain("VisualElement\n        Image", show);
        Assert.Equal((5, 5, 5, 5), new Shot("tag-kept.png").Box(Ink));
    }

    [Fact]
    public void APictureOver512PixelsIsHalvedWithTwoByTwoAverages()
    {
        // one-pixel stripes sampled without halving hit only the white columns
        string stripes = Picture("tag-lines.png", 1024, 512, (x, y) => x % 2 == 0 ? Black : White);
        Play(Import, stripes, "npc click Confirm", "npc save tag-stripes.png");
        // Halved to 512 x 256, the stripes fill all 128 x 64 cells, and more than 3000 of those
        // 8192 cells must ink.
        Assert.True(new Shot("tag-stripes.png").Count(Ink) > 3000);
    }
}
