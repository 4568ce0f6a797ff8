/*
 * Adds an "Import photo" flow to a name-tag drawing screen, reaching the screen's private fields
 * and methods by reflection on the `ui` object. Attach builds the button and a hidden control
 * panel. Import loads an image file, shrinks it and opens a draggable preview overlay on the
 * drawing. Each slider, toggle, drag or wheel change calls Render, which runs Convert to turn the
 * image into a 128×64 one-bit bitmap and shows it. Confirm writes that bitmap into the drawing's
 * ink, and every path out ends in Close, which frees the preview texture and resets the shared
 * state.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;

namespace LanleLin
{
    internal sealed class NameTagTool
    {
        /// <summary>
        /// Badge size in pixels; one bit per pixel gives a 1024-byte result.
        /// </summary>
        private const int Width = 128, Height = 64;
        private readonly object ui;
        private VisualElement controls, overlay;
        private Image preview;
        private Texture2D previewTexture;
        private Button importButton;
        private SliderInt size, threshold;
        private Toggle shading, invert;
        private Color32[] source;
        private int sourceWidth, sourceHeight;
        private Vector2 center;
        private byte[] result;
        /// <summary>
        /// Id of the pointer dragging the image, or -1 when no drag is active.
        /// </summary>
        private int pointer = -1;
        private Vector2 dragStart, centerStart;

        internal NameTagTool(object ui) { this.ui = ui; }
        /// <summary>
        /// Reads a field of the `ui` object by name with Harmony reflection, so it works on
        /// non-public fields, then casts it to T.
        /// </summary>
        private T Field<T>(string name) { return (T)AccessTools.Field(ui.GetType(), name).GetValue(ui); }

        internal void Attach()
        {
            var pen = Field<Button>("pen");
            var page = Field<VisualElement>("namePage");
            importButton = new Button(Import) { text = "Import photo" };
            foreach (var c in pen.GetClasses())
                if (c != "is-selected") importButton.AddToClassList(c);
            // Places the button two slots after the pen, styled with the pen's classes minus
            // "is-selected" so it never looks selected.
            pen.parent.Insert(pen.parent.IndexOf(pen) + 2, importButton);

            // The panel stays hidden until Open shows it; the sliders and toggles add themselves
            // to it, so it must exist before they are made.
            controls = new VisualElement { style = { display = DisplayStyle.None } };
            size = MakeSlider("Size %", 20, 400);
            threshold = MakeSlider("Darkness", 5, 95);
            shading = MakeToggle("Shading (for photos)");
            invert = MakeToggle("Invert colours");
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row } };
            row.Add(MakeButton("Rotate 90°", Rotate, pen));
            row.Add(MakeButton("Confirm", Confirm, pen));
            row.Add(MakeButton("Cancel", Close, pen));
            controls.Add(row);
            page.Add(controls);
        }

        private SliderInt MakeSlider(string label, int low, int high)
        {
            var slider = new SliderInt(low, high) { label = label };
            slider.labelElement.style.color = Color.white;
            // Every value change re-renders the preview, including changes made by the mouse
            // wheel.
            slider.RegisterValueChangedCallback(e => Render());
            controls.Add(slider);
            return slider;
        }

        private Toggle MakeToggle(string label)
        {
            var toggle = new Toggle(label);
            toggle.labelElement.style.color = Color.white;
            toggle.RegisterValueChangedCallback(e => Render());
            controls.Add(toggle);
            return toggle;
        }

        private static Button MakeButton(string text, Action action, Button model)
        {
            var b = new Button(action) { text = text };
            foreach (var c in model.GetClasses())
                if (c != "is-selected") b.AddToClassList(c);
            return b;
        }

        private void Import()
        {
            try
            {
                var path = FileDialog.OpenImage();
                // No path, or a file over 20 MiB, ends the import quietly.
                if (string.IsNullOrEmpty(path) || new FileInfo(path).Length > 20L * 1024 * 1024) return;
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The 2×2 texture is only a placeholder; LoadImage resizes it to the decoded
                // image. It is destroyed once its pixels are copied out, and also on failure.
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
                {
                    UnityEngine.Object.Destroy(texture);
                    return;
                }
                source = texture.GetPixels32();
                sourceWidth = texture.width; sourceHeight = texture.height;
                UnityEngine.Object.Destroy(texture);
                while (Math.Max(sourceWidth, sourceHeight) > 512) Halve();
                Open();
            }
            catch (Exception e) { Plugin.Log.LogError(e); Close(); }
        }

        /// <summary>
        /// Shrinks the source to half size by averaging each 2×2 block per channel, rounding down.
        /// For an odd width such as 5, the new width is 2 and the last source column is not read;
        /// indexes are clamped so a side of 1 stays 1.
        /// </summary>
        private void Halve()
        {
            int w = Math.Max(1, sourceWidth / 2), h = Math.Max(1, sourceHeight / 2);
            var next = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = Math.Min(x * 2, sourceWidth - 1), sx2 = Math.Min(sx + 1, sourceWidth - 1);
                    int sy = Math.Min(y * 2, sourceHeight - 1), sy2 = Math.Min(sy + 1, sourceHeight - 1);
                    var a = source[sy * sourceWidth + sx]; var b = source[sy * sourceWidth + sx2];
                    var c = source[sy2 * sourceWidth + sx]; var d = source[sy2 * sourceWidth + sx2];
                    next[y * w + x] = new Color32((byte)((a.r + b.r + c.r + d.r) / 4), (byte)((a.g + b.g + c.g + d.g) / 4), (byte)((a.b + b.b + c.b + d.b) / 4), (byte)((a.a + b.a + c.a + d.a) / 4));
                }
            source = next; sourceWidth = w; sourceHeight = h;
        }

        private void Open()
        {
            // Drops any earlier overlay first, so only one exists at a time.
            RemoveOverlay();
            var drawingImage = Field<Image>("drawingImage");
            AccessTools.Method(ui.GetType(), "HideBrush").Invoke(ui, null);
            overlay = new VisualElement(); Stretch(overlay);
            // The preview ignores picking, so pointer and wheel events reach the overlay behind
            // it.
            preview = new Image { pickingMode = PickingMode.Ignore };
            Stretch(preview); overlay.Add(preview);
            overlay.RegisterCallback<PointerDownEvent>(e =>
            {
                e.StopPropagation();
                // Only the primary button starts a drag; the drag stores the start point and
                // centre, and capturing the pointer keeps move events coming when it leaves the
                // overlay.
                if (e.button != 0) return;
                pointer = e.pointerId;
                dragStart = ToBadge(e.localPosition); centerStart = center;
                overlay.CapturePointer(pointer);
            }, TrickleDown.NoTrickleDown);
            overlay.RegisterCallback<PointerMoveEvent>(e =>
            {
                e.StopPropagation(); if (e.pointerId != pointer) return;
                // The centre moves by the drag distance in badge pixels, not screen pixels.
                center = centerStart + ToBadge(e.localPosition) - dragStart;
                Render();
            }, TrickleDown.NoTrickleDown);
            overlay.RegisterCallback<PointerUpEvent>(e =>
            {
                e.StopPropagation(); if (e.pointerId != pointer) return;
                overlay.ReleasePointer(pointer); pointer = -1;
            }, TrickleDown.NoTrickleDown);
            overlay.RegisterCallback<PointerCaptureOutEvent>(e => { pointer = -1; e.StopPropagation(); }, TrickleDown.NoTrickleDown);
            // Scrolling up (negative y delta) grows the image by 5 points and scrolling down
            // shrinks it; the slider's change callback then re-renders.
            overlay.RegisterCallback<WheelEvent>(e => { size.value += e.delta.y < 0 ? 5 : -5; e.StopPropagation(); }, TrickleDown.NoTrickleDown);
            var owner = overlay;
            // Closes when the overlay is detached from outside. RemoveOverlay sets `overlay` to
            // null before removing it, so this check fails for removals made here, and an old
            // overlay's detach cannot close a newer one.
            overlay.RegisterCallback<DetachFromPanelEvent>(e => { if (overlay == owner) Close(); }, TrickleDown.NoTrickleDown);
            previewTexture = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            preview.image = previewTexture;
            drawingImage.Add(overlay);
            center = new Vector2(Width / 2f, Height / 2f);
            // Defaults are set without notifying so that only the single Render below runs.
            size.SetValueWithoutNotify(100); threshold.SetValueWithoutNotify(50);
            shading.SetValueWithoutNotify(true); invert.SetValueWithoutNotify(false);
            controls.style.display = DisplayStyle.Flex;
            importButton.SetEnabled(false);
            Render();
        }

        private static void Stretch(VisualElement element)
        {
            element.style.position = Position.Absolute;
            element.style.left = element.style.top = element.style.right = element.style.bottom = 0f;
        }

        /// <summary>
        /// Maps a point in the overlay to badge pixels with y flipped so 0 is the bottom, matching
        /// texture rows. With a 256×128 rect, local (64, 32) gives (32, 48).
        /// </summary>
        private Vector2 ToBadge(Vector2 local)
        {
            var r = overlay.contentRect;
            return new Vector2(local.x * Width / r.width, (r.height - local.y) * Height / r.height);
        }

        private void Render()
        {
            if (source == null || previewTexture == null) return;
            // Fits the whole source inside the badge, then applies the size percentage. A 512×384
            // source at 100% gives min(0.25, 0.1667) = 0.1667.
            float scale = Math.Min(Width / (float)sourceWidth, Height / (float)sourceHeight) * size.value / 100f;
            result = Convert(source, sourceWidth, sourceHeight, center.x, center.y, scale,
                threshold.value / 100f, shading.value, invert.value);
            var pixels = new Color32[Width * Height];
            var dark = new Color32(25, 22, 20, 255); var light = new Color32(250, 247, 238, 255);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (result[i >> 3] & (1 << (i & 7))) != 0 ? dark : light;
            previewTexture.SetPixels32(pixels);
            previewTexture.Apply(false, false);
            preview.MarkDirtyRepaint();
        }

        /// <summary>
        /// Renders the source, centred at (cx, cy) and scaled, into the badge as packed bits where
        /// 1 means ink. Row 0 is the bottom row, both here and in `source`.
        /// </summary>
        internal static byte[] Convert(Color32[] source, int sw, int sh, float cx, float cy,
            float scale, float threshold, bool shading, bool invert)
        {
            var levels = new float[Width * Height];
            var covered = new bool[Width * Height];
            // Badge position of the source's bottom-left corner, chosen so the scaled image's
            // centre lands on (cx, cy).
            float left = cx - sw * scale / 2f, top = cy - sh * scale / 2f;
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    float shade = 0f; int count = 0;
                    for (int oy = 0; oy < 4; oy++)
                        for (int ox = 0; ox < 4; ox++)
                        {
                            // Takes 4×4 sample points inside each badge pixel and maps them back
                            // to source coordinates.
                            float sx = (x + (ox + 0.5f) / 4f - left) / scale;
                            float sy = (y + (oy + 0.5f) / 4f - top) / scale;
                            // Samples outside the image count as white and do not set `count`.
                            if (sx < 0 || sy < 0 || sx >= sw || sy >= sh) { shade += 1f; continue; }
                            var pixel = source[(int)sy * sw + (int)sx];
                            float alpha = pixel.a / 255f;
                            float level = (0.299f * pixel.r + 0.587f * pixel.g + 0.114f * pixel.b) / 255f;
                            if (invert) level = 1f - level;
                            // Rec. 601 luminance, blended toward white by transparency, so a fully
                            // transparent pixel reads as 1.
                            shade += level * alpha + (1f - alpha); count++;
                        }
                    int index = y * Width + x;
                    // A pixel is covered if at least one of its 16 samples hit the image;
                    // uncovered pixels never get ink.
                    levels[index] = shade / 16f; covered[index] = count > 0;
                }
            }
            var bits = new byte[Width * Height / 8];
            // The Darkness value moves the cut-off: at 0.5 nothing changes, and at 0.95 every
            // covered level drops by 0.45, so more pixels fall below 0.5 and become ink.
            float bias = threshold - 0.5f;
            for (int i = 0; i < levels.Length; i++) if (covered[i]) levels[i] -= bias;
            // Walks from the top row down, because row 0 is the bottom. Without shading this is a
            // plain threshold.
            for (int y = Height - 1; y >= 0; y--)
                for (int x = 0; x < Width; x++)
                {
                    int index = y * Width + x; if (!covered[index]) continue;
                    bool ink = levels[index] < 0.5f;
                    if (ink) bits[index >> 3] |= (byte)(1 << (index & 7));
                    if (!shading) continue;
                    // Floyd–Steinberg dithering: the rounding error goes 7/16 to the right and
                    // 3/16, 5/16 and 1/16 to the row below, which is y - 1 here.
                    float error = levels[index] - (ink ? 0f : 1f);
                    if (x + 1 < Width) levels[index + 1] += error * 7f / 16f;
                    if (y == 0) continue;
                    if (x > 0) levels[index - Width - 1] += error * 3f / 16f;
                    levels[index - Width] += error * 5f / 16f;
                    if (x + 1 < Width) levels[index - Width + 1] += error / 16f;
                }
            return bits;
        }

        /// <summary>
        /// Turns the source a quarter turn: pixel (x, y) moves to (y, width - 1 - x), and the width
        /// and height swap. The centre is not changed.
        /// </summary>
        private void Rotate()
        {
            if (source == null) return;
            var next = new Color32[source.Length];
            for (int y = 0; y < sourceHeight; y++)
                for (int x = 0; x < sourceWidth; x++)
                    next[(sourceWidth - 1 - x) * sourceHeight + y] = source[y * sourceWidth + x];
            source = next;
            int t = sourceWidth; sourceWidth = sourceHeight; sourceHeight = t;
            Render();
        }

        private void Confirm()
        {
            if (result == null) return;
            try
            {
                // Ends any open stroke and calls Remember before replacing the ink; the clone
                // keeps later renders from changing the stored bitmap.
                var drawing = Field<object>("drawing");
                var type = drawing.GetType();
                AccessTools.Method(type, "EndStroke").Invoke(drawing, null);
                AccessTools.Method(type, "Remember").Invoke(drawing, null);
                AccessTools.Field(type, "ink").SetValue(drawing, result.Clone());
                AccessTools.Method(type, "Redraw").Invoke(drawing, null);
                AccessTools.Method(ui.GetType(), "DrawingChanged").Invoke(ui, null);
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
            // Runs even if the reflection calls fail, so the overlay never stays open.
            Close();
        }

        private void RemoveOverlay()
        {
            // Clears the field before removing, so the overlay's detach handler sees it is no
            // longer current and does not call Close.
            var old = overlay; overlay = null; old?.RemoveFromHierarchy();
            pointer = -1;
        }

        /// <summary>
        /// The null checks let this run from Import's error path even when the controls or texture
        /// were never made.
        /// </summary>
        private void Close()
        {
            RemoveOverlay();
            if (previewTexture != null) UnityEngine.Object.Destroy(previewTexture);
            previewTexture = null; source = null; result = null;
            if (controls != null) controls.style.display = DisplayStyle.None;
            if (importButton != null) importButton.SetEnabled(true);
        }
    }
}
