using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine.UIElements;

namespace LanleLin;

// Adds a photo import tool to the character creator's artwork panel and a name tag tool to the
// NPC skin preview. Both tools hang off the game's own methods via Harmony postfixes.
[BepInPlugin("be.torlavan.cyvirel.photoimport", "Photo Import", "0.2.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;

    void Awake()
    {
        Log = Logger;
        // The Harmony id matches the plugin GUID.
        Harmony harmony = new Harmony("be.torlavan.cyvirel.photoimport");
        Hook(harmony, "Kolkata.UI.KolkataOsCharacterCreatorApp, Assembly-CSharp", "BuildArtworkPanel",
            nameof(AfterBuildArtworkPanel));
        Hook(harmony, "Metater.RandomNpcSkinPreviewUi, ScriptsAssDef", "Initialize",
            nameof(AfterInitialize));
    }

    /// <summary>
    /// Each hook has its own try, so one missing target does not stop the other.
    /// </summary>
    private static void Hook(Harmony harmony, string typeName, string method, string postfix)
    {
        try
        {
            // Throwing on a missing type sends the failure to the catch instead of patching a null
            // method.
            Type type = Type.GetType(typeName, true);   // the hooked types live in the game's assemblies
            harmony.Patch(AccessTools.Method(type, method),
                postfix: new HarmonyMethod(typeof(Plugin), postfix));
            Log.LogInfo($"Hooked {method}");
        }
        catch (Exception ex) { Log.LogError($"Could not hook {method} (game updated?): {ex}"); }
    }

    // the NPC skin preview: the name tag tool
    private static void AfterInitialize(object __instance)
    {
        // Exceptions from a postfix propagate into the game's method, so they are caught and
        // logged.
        try { new NameTagTool(__instance).Attach(); }
        catch (Exception ex) { Log.LogError(ex); }
    }

    // the character creator: the photo tool, grafted onto the artwork panel's layer list
    private static void AfterBuildArtworkPanel(object __instance, VisualElement __result)
    {
        // __instance is the editor. __result is the panel that BuildArtworkPanel returned.
        try { new PhotoTool(__instance).Attach(__result); }
        catch (Exception ex) { Log.LogError(ex); }
    }
}
