/*
 * Attach adds an import button and a hidden row of size, rotate, confirm and cancel controls to
 * the editor's layers panel. Import decodes the file into a Color32 array and shrinks it below
 * 1600 px. Open then lays a transparent overlay over the canvas surface, and its pointer and wheel
 * events update the photo rectangle, which Layout mirrors as percent styles. Rotate, the slider,
 * drags and the blue corner change only source and photo. Confirm rasterises them with Render and
 * hands the PNG to the editor by name-based reflection, and Close tears the state down again.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using HM = HarmonyLib;

namespace LanleLin;

// Imports a photo as a new layer and lets the user place and resize it on a transparent overlay above the
// artwork. The placed photo is resampled to canvas size (bilinear, supersampled when shrinking) and
// loaded into the new layer with undo.
internal sealed class PhotoTool
{
    private readonly object editor;
    private VisualElement controls;
    private VisualElement overlay;
    private VisualElement handle;
    private Button importButton;
    private Image preview;
    private SliderInt sizeSlider;
    /// <summary>
    /// Working copy of the photo with rows bottom-up, as Unity returns them; null when no photo is
    /// open, which Rotate and Confirm check.
    /// </summary>
    private Color32[] source;
    private int sourceWidth;
    private int sourceHeight;
    private Texture2D sourceTexture;
    private int canvasWidth;
    private int canvasHeight;
    private Rect photo;   // placed rectangle in canvas pixels; y measured from the top
    /// <summary>
    /// Decided on pointer down: true when the press lands on the blue corner, false for a plain
    /// drag.
    /// </summary>
    private bool resizing;
    private Vector2 dragStart;
    private Rect rectStart;
    /// <summary>
    /// Id of the pointer that owns the current drag, or -1 when there is none.
    /// </summary>
    private int pointer = -1;

    internal PhotoTool(object editor) { this.editor = editor; }

    /// <summary>
    /// Looks up the editor's field by name on every call through Harmony's AccessTools and casts
    /// the value; a wrong name or type throws.
    /// </summary>
    private T Field<T>(string name) => (T)HM.AccessTools.Field(editor.GetType(), name).GetValue(editor);

    private object Call(string name, params object[] args) =>
        HM.AccessTools.Method(editor.GetType(), name).Invoke(editor, args);

    private void Status(string message) => Call("SetStatus", message);

    // ---- panel ----

    internal void Attach(VisualElement panel)
    {
        // Found by class name; without it nothing is added and the tool stays inert.
        VisualElement layers = panel.Q<VisualElement>(null, "character-creator__layers-panel");
        if (layers == null) { Plugin.Log.LogError("Layers panel not found."); return; }

        importButton = MakeButton("Import photo", Import);
        importButton.AddToClassList("character-creator__add-layer");
        // Math.Min keeps the index valid when the panel has fewer than two children.
        layers.Insert(Math.Min(2, layers.childCount), importButton);

        // Hidden until a photo is open; Open shows it and Close hides it again.
        controls = new VisualElement { style = { display = DisplayStyle.None } };
        sizeSlider = new SliderInt(5, 300) { label = "Size %" };
        sizeSlider.labelElement.style.minWidth = 60f;
        // User changes resize the photo around its center; code that must not recenter uses
        // SetValueWithoutNotify instead.
        sizeSlider.RegisterValueChangedCallback(e => ResizeTo(e.newValue));
        controls.Add(sizeSlider);
        controls.Add(MakeButton("Rotate 90°", Rotate));
        controls.Add(MakeButton("Confirm", Confirm));
        controls.Add(MakeButton("Cancel", Close));
        layers.Insert(layers.IndexOf(importButton) + 1, controls);
    }

    private static Button MakeButton(string text, Action action)
    {
        Button button = new Button(action) { text = text };
        button.AddToClassList("character-creator__small-button");
        return button;
    }

    // ---- import ----

    private void Import()
    {
        try
        {
            // Ends any stroke in progress before the dialog opens.
            Call("FinishStroke");

            string path = FileDialog.OpenImage();
            if (string.IsNullOrEmpty(path)) return;
            // 20 MB is 20971520 bytes, checked from the file size before anything is read.
            if (new FileInfo(path).Length > 20L * 1024 * 1024)
            { Status("Photo too large (20 MB maximum)."); return; }

            VisualElement surface = Field<VisualElement>("m_canvasSurface");
            object drawingCanvas = Field<object>("m_canvas");
            if (surface == null || drawingCanvas == null) return;
            // The canvas texture is read only for its size, which sets the pixel grid the photo is
            // later rendered into.
            Texture2D working = (Texture2D)HM.AccessTools.Property(drawingCanvas.GetType(), "Texture").GetValue(drawingCanvas);
            canvasWidth = working.width;
            canvasHeight = working.height;

            Texture2D image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(image, File.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(image);
                Status("Unreadable image. Use a PNG or JPG file.");
                return;
            }
            sourceWidth = image.width;
            sourceHeight = image.height;
            source = image.GetPixels32();
            UnityEngine.Object.Destroy(image);

            // a huge photo is halved here until it fits; the overlay preview is downscaled by the GPU
            while (Math.Max(sourceWidth, sourceHeight) > 1600) Halve();

            // fit the artwork, centered
            float fit = Math.Min(canvasWidth / (float)sourceWidth, canvasHeight / (float)sourceHeight);
            // For example, a 1600x1200 photo on a 1024x1024 canvas gets fit = min(0.64, 0.853) =
            // 0.64, becomes 1024x768 and is placed at (0, 128).
            float width = sourceWidth * fit, height = sourceHeight * fit;
            photo = new Rect((canvasWidth - width) / 2f, (canvasHeight - height) / 2f, width, height);
            Open(surface);
        }
        catch (Exception ex) { Plugin.Log.LogError(ex); Status("Photo import failed."); Close(); }
    }

    // 2x2 average, so shrinking keeps antialiasing instead of dropping single pixels
    private void Halve()
    {
        // Odd sizes drop the last row or column, and each side stays at least 1; 3000x2000 becomes
        // 1500x1000, so Import's loop needs one pass.
        int width = Math.Max(1, sourceWidth / 2);
        int height = Math.Max(1, sourceHeight / 2);
        Color32[] half = new Color32[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                half[y * width + x] = Sample(x * 2 + 0.5f, y * 2 + 0.5f);
        source = half;
        sourceWidth = width;
        sourceHeight = height;
    }

    private void Open(VisualElement surface)
    {
        // Any earlier overlay is removed first, so only one exists at a time.
        RemoveOverlay();
        overlay = new VisualElement();   // transparent
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0; overlay.style.top = 0; overlay.style.right = 0; overlay.style.bottom = 0;
        // Hidden overflow clips the preview where the photo extends past the artwork.
        overlay.style.overflow = Overflow.Hidden;

        // Preview and handle ignore picking, so all pointer events reach the overlay itself, which
        // tells a drag from a resize by distance.
        preview = new Image { pickingMode = PickingMode.Ignore };
        preview.style.position = Position.Absolute;
        overlay.Add(preview);

        handle = new VisualElement { pickingMode = PickingMode.Ignore };
        handle.style.position = Position.Absolute;
        handle.style.width = 18; handle.style.height = 18;
        // The negative margins pull the 18 px square up and left, so its bottom-right corner sits
        // on the point Layout gives it, the photo's bottom-right corner.
        handle.style.marginLeft = -18; handle.style.marginTop = -18;
        handle.style.backgroundColor = new Color(0.25f, 0.7f, 1f);
        overlay.Add(handle);

        // The pointer and wheel handlers all stop propagation, so these events do not bubble up to
        // the canvas surface underneath.
        overlay.RegisterCallback<PointerDownEvent>(OnDown, TrickleDown.NoTrickleDown);
        overlay.RegisterCallback<PointerMoveEvent>(OnMove, TrickleDown.NoTrickleDown);
        overlay.RegisterCallback<PointerUpEvent>(OnUp, TrickleDown.NoTrickleDown);
        // Losing capture ends the drag, so later moves are ignored.
        overlay.RegisterCallback<PointerCaptureOutEvent>(e => { pointer = -1; e.StopPropagation(); }, TrickleDown.NoTrickleDown);
        overlay.RegisterCallback<WheelEvent>(e =>
        {
            // Setting the value with notification runs the slider's callback, so the photo resizes
            // around its center.
            sizeSlider.value += e.delta.y < 0 ? 3 : -3;   // wheel up enlarges
            e.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        // Captured per overlay, so a detach event from an overlay that has already been replaced
        // does not close the new one.
        VisualElement current = overlay;
        overlay.RegisterCallback<DetachFromPanelEvent>(e => { if (overlay == current) Close(); }, TrickleDown.NoTrickleDown);
        surface.Add(overlay);

        controls.style.display = DisplayStyle.Flex;
        importButton.SetEnabled(false);

        RefreshTexture();
        // 100 % is the fitted size Import just computed; setting it without notification avoids a
        // redundant resize.
        sizeSlider.SetValueWithoutNotify(100);
        Layout();
        Status("Drag the photo, resize with the mouse wheel or the blue corner, then click Confirm.");
    }

    private void RefreshTexture()
    {
        // The previous texture is destroyed before it is replaced, because Rotate calls this again
        // with swapped dimensions.
        if (sourceTexture != null) UnityEngine.Object.Destroy(sourceTexture);
        sourceTexture = new Texture2D(sourceWidth, sourceHeight, TextureFormat.RGBA32, false);
        sourceTexture.wrapMode = TextureWrapMode.Clamp;   // a Repeat photo would tile into its own frame
        sourceTexture.SetPixels32(source);
        sourceTexture.Apply();
        preview.image = sourceTexture;
    }

    // width at which the photo just fits the artwork (100 %)
    private float FitWidth() => sourceWidth * Math.Min(canvasWidth / (float)sourceWidth, canvasHeight / (float)sourceHeight);

    private void ResizeTo(int percent)
    {
        Vector2 center = photo.center;
        // Width comes from FitWidth, and height keeps the source aspect; after Rotate the swapped
        // sizes give the new shape.
        float width = FitWidth() * percent / 100f;
        float height = width * sourceHeight / sourceWidth;
        photo = new Rect(center.x - width / 2f, center.y - height / 2f, width, height);
        Layout();
    }

    private void Layout()
    {
        if (preview == null) return;
        // Percent styles keep the preview aligned with the artwork at whatever size the overlay is
        // drawn.
        preview.style.left = Length.Percent(photo.x * 100f / canvasWidth);
        preview.style.top = Length.Percent(photo.y * 100f / canvasHeight);
        preview.style.width = Length.Percent(photo.width * 100f / canvasWidth);
        preview.style.height = Length.Percent(photo.height * 100f / canvasHeight);
        // Clamped to 5..100 % so the handle stays inside the overlay and reachable even when the
        // photo's corner is off the artwork.
        handle.style.left = Length.Percent(Mathf.Clamp(photo.xMax * 100f / canvasWidth, 5f, 100f));
        handle.style.top = Length.Percent(Mathf.Clamp(photo.yMax * 100f / canvasHeight, 5f, 100f));
    }

    // overlay-local coordinates -> canvas pixels
    private Vector2 ToCanvas(Vector2 local)
    {
        Rect rect = overlay.contentRect;
        // Each axis is scaled separately by the overlay's content size.
        return new Vector2(local.x * canvasWidth / rect.width, local.y * canvasHeight / rect.height);
    }

    // ---- mouse: left button on the photo drags it, on the blue corner resizes ----

    private void OnDown(PointerDownEvent e)
    {
        e.StopPropagation();
        // Only the left button starts a drag; other buttons are still swallowed.
        if (e.button != 0) return;
        pointer = e.pointerId;
        dragStart = ToCanvas(e.localPosition);
        rectStart = photo;
        Rect rect = overlay.contentRect;
        // Recomputes the handle's center from the same clamped percent as Layout, minus half its
        // 18 px size, in overlay-local pixels; a press within 18 px of it resizes.
        Vector2 corner = new Vector2(Mathf.Clamp(photo.xMax / canvasWidth, 0.05f, 1f) * rect.width - 9,
            Mathf.Clamp(photo.yMax / canvasHeight, 0.05f, 1f) * rect.height - 9);
        resizing = Vector2.Distance(e.localPosition, corner) <= 18f;
        // Capture keeps moves coming to the overlay when the pointer leaves it during a drag.
        overlay.CapturePointer(pointer);
    }

    private void OnMove(PointerMoveEvent e)
    {
        e.StopPropagation();
        if (e.pointerId != pointer) return;
        // Deltas are measured from the press point against the rectangle saved then, so rounding
        // does not accumulate across moves.
        Vector2 delta = ToCanvas(e.localPosition) - dragStart;
        if (resizing)
        {
            // Averages the relative growth on both axes: starting at 400x300 and dragging by (40,
            // 30) gives 1 + (0.1 + 0.1) / 2 = 1.1.
            float factor = 1f + (delta.x / rectStart.width + delta.y / rectStart.height) / 2f;
            // Clamped to the slider's 5..300 range, then turned back into a width so the height
            // follows the photo's aspect.
            float percent = Mathf.Clamp(rectStart.width * factor * 100f / FitWidth(), 5f, 300f);
            float width = FitWidth() * percent / 100f;
            photo = new Rect(rectStart.x, rectStart.y, width, width * sourceHeight / sourceWidth);   // corner anchored
            // Set without notification, because the slider callback would recenter the rectangle
            // and lose the anchored corner.
            sizeSlider.SetValueWithoutNotify(Mathf.RoundToInt(percent));
        }
        else photo.position = rectStart.position + delta;
        Layout();
    }

    private void OnUp(PointerUpEvent e)
    {
        e.StopPropagation();
        if (e.pointerId != pointer) return;
        overlay.ReleasePointer(pointer);
        pointer = -1;
    }

    // ---- rotate 90° ----

    private void Rotate()
    {
        if (source == null) return;
        // Writes source pixel (x, y) to row W-1-x, column y of an image H wide; in a 4x2 source,
        // pixel (0, 0) goes to index 3*2+0 = 6.
        Color32[] rotated = new Color32[source.Length];
        for (int y = 0; y < sourceHeight; y++)
            for (int x = 0; x < sourceWidth; x++)
                rotated[(sourceWidth - 1 - x) * sourceHeight + y] = source[y * sourceWidth + x];
        source = rotated;
        int tmp = sourceWidth; sourceWidth = sourceHeight; sourceHeight = tmp;
        RefreshTexture();
        // Reapplies the current percentage to the swapped dimensions, keeping the photo's center.
        ResizeTo(sizeSlider.value);
    }

    // ---- render: the placed rectangle becomes canvas-sized pixels ----

    private Color32 Sample(float x, float y)
    {
        // Clamping makes samples at the edge repeat the border pixels instead of reading outside
        // the array.
        x = Mathf.Clamp(x, 0f, sourceWidth - 1f);
        y = Mathf.Clamp(y, 0f, sourceHeight - 1f);
        int x0 = (int)x, y0 = (int)y;
        int x1 = Math.Min(x0 + 1, sourceWidth - 1), y1 = Math.Min(y0 + 1, sourceHeight - 1);
        float fx = x - x0, fy = y - y0;
        float r = 0, g = 0, b = 0, a = 0;
        // The four weights sum to 1, so the accumulated alpha stays within 0..255, and dividing
        // the colour sums by it undoes the alpha weighting.
        Add(source[y0 * sourceWidth + x0], (1 - fx) * (1 - fy), ref r, ref g, ref b, ref a);
        Add(source[y0 * sourceWidth + x1], fx * (1 - fy), ref r, ref g, ref b, ref a);
        Add(source[y1 * sourceWidth + x0], (1 - fx) * fy, ref r, ref g, ref b, ref a);
        Add(source[y1 * sourceWidth + x1], fx * fy, ref r, ref g, ref b, ref a);
        // A fully transparent neighbourhood yields transparent black instead of a division by
        // zero.
        if (a <= 0) return new Color32(0, 0, 0, 0);
        return new Color32((byte)(r / a + 0.5f), (byte)(g / a + 0.5f), (byte)(b / a + 0.5f), (byte)Mathf.Min(255, a + 0.5f));
    }

    // alpha-weighted accumulation
    private static void Add(Color32 c, float weight, ref float r, ref float g, ref float b, ref float a)
    {
        // Each colour is weighted by its own alpha, so transparent pixels do not darken the blend.
        float wa = c.a * weight;
        r += c.r * wa; g += c.g * wa; b += c.b * wa; a += wa;
    }

    private byte[] Render()
    {
        Color32[] pixels = new Color32[canvasWidth * canvasHeight];

        // up to 4x4 samples per pixel when shrinking, a single bilinear sample when enlarging
        int steps = Mathf.Clamp(Mathf.CeilToInt(sourceWidth / photo.width), 1, 4);
        for (int y = 0; y < canvasHeight; y++)
            for (int x = 0; x < canvasWidth; x++)
            {
                float r = 0, g = 0, b = 0, a = 0;
                for (int sy = 0; sy < steps; sy++)
                    for (int sx = 0; sx < steps; sx++)
                    {
                        // u and v are the sample's position inside the photo rectangle in 0..1;
                        // output row y counts from the bottom, so canvasHeight - y - 1 converts it
                        // to the top-measured frame of photo.
                        float u = (x + (sx + 0.5f) / steps - photo.x) / photo.width;
                        float v = (canvasHeight - y - 1 + (sy + 0.5f) / steps - photo.y) / photo.height;
                        // Samples outside the rectangle add nothing but still count in the 1 /
                        // (steps * steps) share, so edge pixels get partial alpha and the border
                        // is antialiased.
                        if (u < 0 || u >= 1 || v < 0 || v >= 1) continue;
                        // texture rows run bottom-up
                        Add(Sample(u * sourceWidth - 0.5f, (1 - v) * sourceHeight - 0.5f), 1f / (steps * steps),
                            ref r, ref g, ref b, ref a);
                    }
                // Pixels no sample reached keep the array's default of transparent black.
                if (a > 0)
                    pixels[y * canvasWidth + x] = new Color32((byte)(r / a + 0.5f), (byte)(g / a + 0.5f),
                        (byte)(b / a + 0.5f), (byte)Mathf.Min(255, a + 0.5f));
            }

        if (pixels[0].a == 255) pixels[0].a = 254;

        Texture2D output = new Texture2D(canvasWidth, canvasHeight, TextureFormat.RGBA32, false);
        output.SetPixels32(pixels);
        output.Apply();
        byte[] png = ImageConversion.EncodeToPNG(output);
        UnityEngine.Object.Destroy(output);
        return png;
    }

    private void Confirm()
    {
        if (source == null) return;
        // Checked in canvas pixels with y from the top, the same frame as photo.
        if (!photo.Overlaps(new Rect(0, 0, canvasWidth, canvasHeight)))
        { Status("The photo is entirely outside the artwork."); return; }
        try
        {
            // Rendering comes before the layer is added, so a render failure leaves the layer list
            // unchanged.
            byte[] png = Render();
            Call("AddDrawingLayer");

            // the new layer becomes the editable one, so LoadImageWithUndo lands on it
            object drawingCanvas = Field<object>("m_canvas");
            bool ok = (bool)HM.AccessTools.Method(drawingCanvas.GetType(), "LoadImageWithUndo")
                .Invoke(drawingCanvas, new object[] { png });
            // On failure the overlay stays open, so the user can retry or cancel.
            if (!ok) { Status("The photo could not be placed."); return; }

            // These editor calls follow the load so that the new layer's settings, the canvas
            // stack, the layer list and the history buttons reflect it.
            Call("ApplyDrawingSettingsToActiveLayer");
            Call("RebuildCanvasVisualStack");
            Call("RefreshLayerList");
            Call("UpdateHistoryButtons");
            HM.AccessTools.Field(editor.GetType(), "m_draftDirty").SetValue(editor, true);
            Close();
            Status("Photo added on a new layer.");
        }
        catch (Exception ex) { Plugin.Log.LogError(ex); Status("The photo could not be placed."); Close(); }
    }

    private void RemoveOverlay()
    {
        VisualElement old = overlay;
        overlay = null;   // guard: RemoveFromHierarchy can fire DetachFromPanel synchronously
        old?.RemoveFromHierarchy();
        preview = null;
        pointer = -1;
    }

    private void Close()
    {
        // Also reached from Cancel, from error paths and when the overlay leaves its panel.
        // Dropping the pixel data makes Rotate and Confirm do nothing until the next import.
        RemoveOverlay();
        if (sourceTexture != null) UnityEngine.Object.Destroy(sourceTexture);
        sourceTexture = null;
        source = null;
        if (controls != null) controls.style.display = DisplayStyle.None;
        if (importButton != null) importButton.SetEnabled(true);
    }
}
