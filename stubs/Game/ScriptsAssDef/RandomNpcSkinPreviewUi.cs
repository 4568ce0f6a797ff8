// Stand-in for the game's NPC skin preview: a tool row (pen, eraser, undo), the name page with
// its 128 x 64 one-bit name drawing shown at 256 x 128, and the members the name tag tool reaches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace Metater
{
    public class RandomNpcSkinPreviewUi
    {
        private Button pen, eraser;
        private VisualElement namePage, brush;
        private Image drawingImage;
        private NameDrawing drawing;
        private bool erasing, painting;

        public VisualElement Root { get; } = new VisualElement();
        public VisualElement Surface => drawingImage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            var tools = new VisualElement { style = { flexDirection = FlexDirection.Row } };
            pen = Tool("Pen", () => erasing = false);
            pen.AddToClassList("is-selected");
            eraser = Tool("Eraser", () => erasing = true);
            tools.Add(pen);
            tools.Add(eraser);
            tools.Add(Tool("Undo", () => drawing.Undo()));
            namePage = new VisualElement();
            drawingImage = new Image { style = { width = 256, height = 128 } };
            brush = new VisualElement { pickingMode = PickingMode.Ignore, style = { position = Position.Absolute, width = 2, height = 2 } };
            drawingImage.Add(brush);
            drawingImage.RegisterCallback<PointerDownEvent>(e => { painting = true; Paint(e.localPosition); });
            drawingImage.RegisterCallback<PointerMoveEvent>(e => { if (painting) Paint(e.localPosition); });
            drawingImage.RegisterCallback<PointerUpEvent>(e => drawing.EndStroke());
            namePage.Add(drawingImage);
            Root.Add(tools);
            Root.Add(namePage);
            drawing = new NameDrawing(drawingImage, () => painting = false);
            drawing.Redraw();
        }

        private static Button Tool(string text, Action action)
        {
            var button = new Button(action) { text = text };
            button.AddToClassList("npc-tool");
            return button;
        }

        // the cell under the pointer, inked by the pen or cleared by the eraser
        private void Paint(Vector2 local)
        {
            Rect rect = drawingImage.contentRect;
            int x = (int)(local.x * NameDrawing.Width / rect.width), y = NameDrawing.Height - 1 - (int)(local.y * NameDrawing.Height / rect.height);
            if (x < 0 || y < 0 || x >= NameDrawing.Width || y >= NameDrawing.Height) return;
            brush.style.display = DisplayStyle.Flex;
            brush.style.left = local.x; brush.style.top = local.y;
            drawing.Set(y * NameDrawing.Width + x, !erasing);
            DrawingChanged();
        }

        public void HideBrush() => brush.style.display = DisplayStyle.None;

        public void DrawingChanged() => Console.WriteLine("drawing changed");

        public byte[] SaveInk()
        {
            drawing.Redraw();
            return ImageConversion.EncodeToPNG((Texture2D)drawingImage.image);
        }
    }

    // The name drawing: ink packs 128 x 64 one-bit cells, bit index & 7 of byte index >> 3, with
    // index = y * 128 + x and y = 0 the bottom row.
    public class NameDrawing
    {
        public const int Width = 128, Height = 64;
        private readonly Image image;
        private readonly Action endStroke;
        private readonly Stack<byte[]> undo = new Stack<byte[]>();
        private byte[] ink = new byte[Width * Height / 8];
        private bool stroking;

        public NameDrawing(Image image, Action endStroke) { this.image = image; this.endStroke = endStroke; }

        internal void Set(int index, bool on)
        {
            if (!stroking) { Remember(); stroking = true; }
            if (on) ink[index >> 3] |= (byte)(1 << (index & 7));
            else ink[index >> 3] &= (byte)~(1 << (index & 7));
            Redraw();
        }

        public void EndStroke() { stroking = false; endStroke(); }

        public void Remember() => undo.Push((byte[])ink.Clone());

        internal void Undo()
        {
            if (undo.Count == 0) return;
            EndStroke();
            ink = undo.Pop();
            Redraw();
        }

        public void Redraw()
        {
            var texture = image.image as Texture2D ?? new Texture2D(Width, Height, TextureFormat.RGBA32, false);
            var pixels = new Color32[Width * Height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (ink[i >> 3] & (1 << (i & 7))) != 0 ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 255);
            texture.SetPixels32(pixels);
            texture.Apply();
            image.image = texture;
        }
    }
}
