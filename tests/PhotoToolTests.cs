/*
 * Drives the character creator's photo tool through scripted Player commands and checks its status
 * lines, element trees and saved layers. Each Import command is followed by the path the file
 * dialog returns. A successful import opens an overlay, which drag, wheel, the corner handle, the
 * slider and rotate adjust until Confirm draws the photo onto a new layer or Cancel closes it.
 * Shot's Box gives the bounding box of the pixels that pass a test, and all -1 when none pass.
 * Commands use surface coordinates, and assertions use canvas pixels, which are twice as many.
 */
using System.IO;
using Xunit;
using static Player;

// The character creator's photo tool, played through the game: the surface shows the 512 x 512
// canvas at 256 x 256, so a surface pixel is two canvas pixels.
public class PhotoToolTests
{
    /// <summary>
    /// At 200 x 100, the photo fits the 512-wide canvas as 512 x 256, centred on rows 128..383.
    /// </summary>
    private static readonly string Photo = Picture("photo.png", 200, 100, (x, y) => Red);
    private const string Import = "creator click Import photo", Drag = "status: Drag the photo, resize with the mouse wheel or the blue corner, then click Confirm.";

    // a show without the hidden slider's value, which an import leaves behind
    private static string Unsized(string show) => System.Text.RegularExpressions.Regex.Replace(show, "Size %\" = \\d+", "");

    [Fact]
    public void ImportOpensThePhotoOnAnOverlayWithItsControls()
    {
        string jpg = Picture("photo.jpg", 200, 100, (x, y) => Red), text = Path.Combine(Folder, "notes.png");
        File.WriteAllText(text, "not a picture");
        string before = Shows(Play("creator show"))[0];
        // After the open overlay is shown and cancelled, the unreadable file and an empty path
        // follow. Neither may leave the tool open, so the last show matches a fresh screen apart
        // from the slider value.
        string output = Play(Import, jpg, "creator show", "creator click Cancel", Import, text, Import, "", "creator show");
        Assert.Contains("dialog: Import photo | Images (*.png;*.jpg;*.jpeg) | *.png;*.jpg;*.jpeg", output);
        Assert.Contains(Drag, output);
        string[] shows = Shows(output);
        Assert.Contains("    VisualElement\n      Image\n      VisualElement\n  Button \"Undo\"", shows[0]);
        Assert.Contains("Button \"Import photo\" disabled\n      VisualElement\n        SliderInt \"Size %\" = 100\n        Button \"Rotate 90°\"\n        Button \"Confirm\"\n        Button \"Cancel\"\n", shows[0]);
        Assert.Contains("status: Unreadable image. Use a PNG or JPG file.", output);
        Assert.Equal(Unsized(before), Unsized(shows[1]));
    }

    [Fact]
    public void ConfirmDrawsThePhotoOntoANewLayerWithUndo()
    {
        // The last photo is dragged 272 surface pixels right, which is 544 canvas pixels and puts
        // it wholly past the canvas, so its Confirm must be refused.
        string output = Play(Import, Photo, "creator click Confirm", "creator save one.png", "creator show",
            "creator click Undo", "creator save undone.png", Import, Photo, "creator click Confirm",
            Import, Photo, "creator drag 128 128 400 128", "creator click Confirm", "creator show");
        Assert.Contains("status: Photo added on a new layer.", output);
        string[] shows = Shows(output);
        Assert.Contains("Button \"Import photo\"\n      VisualElement hidden\n", shows[0]);
        Assert.Contains("Label \"Layer 1\"\n        Label \"Layer 2 (active)\"\n", shows[0]);
        Assert.DoesNotContain("Image\n      VisualElement", shows[0]);
        // fitted and centred; transparent where the photo is not
        var one = new Shot("one.png");
        Assert.Equal((0, 128, 511, 383), one.Box(c => c.a > 0));
        Assert.Equal(Red, one[300, 200]);
        Assert.Equal(new UnityEngine.Color32(0, 0, 0, 0), one[0, 0]);
        // After Undo, no pixel of the saved layer has any alpha.
        Assert.Equal((-1, -1, -1, -1), new Shot("undone.png").Box(c => c.a > 0));
        Assert.Contains("status: The photo is entirely outside the artwork.", output);
        Assert.Contains("Label \"Layer 3 (active)\"\n", shows[1]);
        Assert.DoesNotContain("Layer 4", shows[1]);
    }

    [Fact]
    public void ThePhotoIsMovedAndSizedByDragCornerWheelAndSlider()
    {
        string output = Play(Import, Photo, "creator drag 128 128 148 138", "creator click Confirm", "creator save moved.png",
            Import, Photo, "creator drag 247 183 183 183", "creator show", "creator click Confirm", "creator save corner.png",
            Import, Photo, "creator wheel 128 128 -1", "creator show", "creator wheel 128 128 1", "creator wheel 128 128 1", "creator click Confirm", "creator save wheel.png",
            Import, Photo, "creator set Size % 50", "creator click Confirm", "creator save half.png",
            Import, Photo, "creator set Size % 400", "creator show");
        // A drag of (20, 10) surface pixels moves the photo by (40, 20) canvas pixels, from (0,
        // 128) to (40, 148), and cuts its right edge at 511.
        Assert.Equal((40, 148, 511, 403), new Shot("moved.png").Box(c => c.a > 0));
        // the corner keeps the top left: 64 surface pixels to the left is 87.5 %
        Assert.Equal((0, 128, 447, 351), new Shot("corner.png").Box(c => c.a > 0));
        string[] shows = Shows(output);
        // The slider shows 88, while the box is 448 x 224, exactly 87.5 % of 512 x 256.
        Assert.Contains("SliderInt \"Size %\" = 88", shows[0]);
        // One wheel step of -1 adds three points, from 100 to 103.
        Assert.Contains("SliderInt \"Size %\" = 103", shows[1]);
        // Two +1 steps bring the size to 97 %, a 496.6 x 248.3 photo centred on (256, 256).
        // Requiring alpha above 128 drops the partly covered edge pixels, which leaves 8..503 and
        // 132..379.
        Assert.Equal((8, 132, 503, 379), new Shot("wheel.png").Box(c => c.a > 128));
        Assert.Equal((128, 192, 383, 319), new Shot("half.png").Box(c => c.a > 0));
        Assert.Contains("SliderInt \"Size %\" = 300", shows[2]);
    }

    [Fact]
    public void RotateTurnsThePhotoAQuarterKeepingItsCentreAndSize()
    {
        string halves = Picture("halves.png", 200, 100, (x, y) => x < 100 ? Red : Black);
        Play(Import, halves, "creator set Size % 50", "creator click Rotate 90°", "creator click Confirm", "creator save turned.png");
        var turned = new Shot("turned.png");
        // At 50 % the photo is 256 x 128. The quarter turn makes it 128 x 256 around the same
        // centre, covering 192..319 by 128..383.
        Assert.Equal((192, 128, 319, 383), turned.Box(c => c.a > 0));
        // The red left half moves to the top and the black right half to the bottom.
        Assert.Equal(Red, turned[256, 160]);
        Assert.Equal(Black, turned[256, 350]);
    }

    [Fact]
    public void CancelClosesTheToolAndAddsNoLayer()
    {
        string before = Shows(Play("creator show"))[0];
        string[] shows = Shows(Play(Import, Photo, "creator click Cancel", "creator show"));
        Assert.Equal(Unsized(before), Unsized(shows[0]));
    }

    [Fact]
    public void APhotoOver1600PixelsIsHalvedWithTwoByTwoAverages()
    {
        // one-pixel stripes become an even grey only when pairs of pixels are averaged
        string stripes = Picture("stripes.png", 1700, 40, (x, y) => x % 2 == 0 ? Black : White);
        Play(Import, stripes, "creator click Confirm", "creator save stripes.png");
        var layer = new Shot("stripes.png");
        // Halving gives 850 x 20 averaged grey pixels. No fully opaque pixel may have red outside
        // 126..129, so no pure black or white stripe survives.
        Assert.Equal((-1, -1, -1, -1), layer.Box(c => c.a == 255 && (c.r < 126 || c.r > 129)));
        Assert.InRange(layer[256, 256].r, 126, 129);
    }

    [Fact]
    public void PhotosOver20MegabytesAreRefusedBeforeTheyAreRead()
    {
        // The limit copy is exactly 20 MB and must open the overlay; the other is one byte larger.
        string limit = Padded(Photo, "limit.png", 20L * 1024 * 1024), over = Padded(Photo, "over.png", 20L * 1024 * 1024 + 1);
        string output = Play(Import, over, Import, limit);
        Assert.StartsWith("status: Photo too large (20 MB maximum).\n", output[output.IndexOf("status:")..]);
        Assert.Contains(Drag, output);
    }

    [Fact]
    public void TheLayersFirstPixelIsNeverFullyOpaque()
    {
        Play(Import, Picture("square.png", 100, 100, (x, y) => Red), "creator click Confirm", "creator save square.png");
        var layer = new Shot("square.png");
        // The square fills the whole canvas, yet this single pixel has alpha 254, while its
        // neighbours along each axis stay fully opaque.
        Assert.Equal(254, layer[0, 511].a);
        Assert.Equal(255, layer[1, 511].a);
        Assert.Equal(255, layer[0, 510].a);
    }
}
