// Stand-in for the game's character creator: a 256 x 256 artwork surface showing 512 x 512
// layers, the artwork panel with its layer list, an Undo button and a status line.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace Kolkata.UI
{
    public class KolkataOsCharacterCreatorApp
    {
        private const int CanvasSize = 512;
        private readonly List<DrawingCanvas> m_layers = new List<DrawingCanvas>();
        private readonly Stack<(DrawingCanvas canvas, Color32[] pixels)> m_undo = new Stack<(DrawingCanvas, Color32[])>();
        private VisualElement m_canvasSurface, m_canvasStack, m_layerList;
        private DrawingCanvas m_canvas;
        private Button m_undoButton;
        private bool m_draftDirty;

        public VisualElement Root { get; } = new VisualElement();
        public VisualElement Surface => m_canvasSurface;

        public void Open()
        {
            m_canvasSurface = new VisualElement { style = { width = 256, height = 256, overflow = Overflow.Hidden } };
            m_canvasStack = new VisualElement { pickingMode = PickingMode.Ignore };
            m_canvasSurface.Add(m_canvasStack);
            m_undoButton = new Button(Undo) { text = "Undo" };
            Root.Add(m_canvasSurface);
            Root.Add(m_undoButton);
            Root.Add(BuildArtworkPanel());
            AddDrawingLayer();
            RebuildCanvasVisualStack();
            RefreshLayerList();
            UpdateHistoryButtons();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VisualElement BuildArtworkPanel()
        {
            var panel = new VisualElement();
            var layers = new VisualElement();
            layers.AddToClassList("character-creator__layers-panel");
            layers.Add(new Label("Layers"));
            layers.Add(new Button(() =>
            {
                FinishStroke();
                AddDrawingLayer();
                RebuildCanvasVisualStack();
                RefreshLayerList();
            }) { text = "Add layer" });
            m_layerList = new VisualElement();
            layers.Add(m_layerList);
            panel.Add(layers);
            return panel;
        }

        public void AddDrawingLayer()
        {
            m_canvas = new DrawingCanvas(CanvasSize, m_undo);
            m_layers.Add(m_canvas);
        }

        public void SetStatus(string text) => Console.WriteLine($"status: {text}");
        public void FinishStroke() { }
        public void ApplyDrawingSettingsToActiveLayer() { }

        public void RebuildCanvasVisualStack()
        {
            m_canvasStack.Clear();
            foreach (DrawingCanvas layer in m_layers)
                m_canvasStack.Add(new Image { image = layer.Texture, pickingMode = PickingMode.Ignore });
        }

        public void RefreshLayerList()
        {
            m_layerList.Clear();
            for (int i = 0; i < m_layers.Count; i++)
                m_layerList.Add(new Label($"Layer {i + 1}" + (m_layers[i] == m_canvas ? " (active)" : "")));
        }

        public void UpdateHistoryButtons() => m_undoButton.SetEnabled(m_undo.Count > 0);

        private void Undo()
        {
            if (m_undo.Count == 0) return;
            var (canvas, pixels) = m_undo.Pop();
            canvas.Texture.SetPixels32(pixels);
            canvas.Texture.Apply();
            m_draftDirty = true;
            RebuildCanvasVisualStack();
            UpdateHistoryButtons();
        }

        public byte[] SaveActiveLayer() => ImageConversion.EncodeToPNG(m_canvas.Texture);
    }

    // A layer's drawing canvas; its undo list is the creator's.
    public class DrawingCanvas
    {
        private readonly Stack<(DrawingCanvas, Color32[])> undo;

        public DrawingCanvas(int size, Stack<(DrawingCanvas, Color32[])> undo)
        {
            this.undo = undo;
            Texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        }

        public Texture2D Texture { get; }

        public bool LoadImageWithUndo(byte[] png)
        {
            var image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(image, png) || image.width != Texture.width || image.height != Texture.height) return false;
            undo.Push((this, Texture.GetPixels32()));
            Texture.SetPixels32(image.GetPixels32());
            Texture.Apply();
            return true;
        }
    }
}
