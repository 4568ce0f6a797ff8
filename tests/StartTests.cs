/*
 * Starts the game once and checks from the log that the plug-in hooked BuildArtworkPanel and
 * Initialize. It also checks that each screen places its Import photo button among the existing
 * tools.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void TheGameLoadsThePlugInAndBothScreensGetTheirImportButton()
    {
        string output = Player.Play("creator show", "npc show");
        Assert.Contains("[Info   :Photo Import] Hooked BuildArtworkPanel", output);
        Assert.Contains("[Info   :Photo Import] Hooked Initialize", output);
        Assert.Contains("Button \"Add layer\"\n      Button \"Import photo\"\n      VisualElement hidden\n        SliderInt \"Size %\"", output);
        Assert.Contains("Button \"Eraser\"\n    Button \"Import photo\"\n    Button \"Undo\"", output);
    }
}
