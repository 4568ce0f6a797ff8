using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StbImageWriteSharp;
using UnityEngine;

// Plays the game's stand-in as a user would (its process, actions on standard input), and makes
// and reads the pictures.
static class Player
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("photoimport").FullName;

    public static string Play(params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Folder };
        using Process game = Process.Start(start);
        game.StandardInput.Write(string.Join("\n", lines) + "\n");
        game.StandardInput.Close();
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return output;
    }

    // each `show` in the output: from a root line to the next line that is not indented
    public static string[] Shows(string output) =>
        System.Text.RegularExpressions.Regex.Matches(output, @"^VisualElement\n(  .*\n)*", System.Text.RegularExpressions.RegexOptions.Multiline)
            .Select(m => m.Value).ToArray();

    // A w x h picture, coloured by (x, y) with y from the top, saved as a PNG or, by its name, a JPG.
    public static string Picture(string name, int w, int h, Func<int, int, Color32> color)
    {
        var data = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Color32 c = color(x, y);
                int i = (y * w + x) * 4;
                data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
            }
        string path = Path.Combine(Folder, name);
        using (FileStream file = File.Create(path))
            if (name.EndsWith(".jpg")) new ImageWriter().WriteJpg(data, w, h, ColorComponents.RedGreenBlueAlpha, file, 95);
            else new ImageWriter().WritePng(data, w, h, ColorComponents.RedGreenBlueAlpha, file);
        return path;
    }

    // a copy of the picture padded with zeros to the length
    public static string Padded(string picture, string name, long length)
    {
        string path = Path.Combine(Folder, name);
        using FileStream file = File.Create(path);
        file.Write(File.ReadAllBytes(picture));
        file.SetLength(length);
        return path;
    }

    public static readonly Color32 Red = new Color32(255, 0, 0, 255), Black = new Color32(0, 0, 0, 255), White = new Color32(255, 255, 255, 255);
}

// A PNG that the game saved, read with y from the top.
sealed class Shot
{
    private readonly Color32[] pixels;
    public readonly int Width, Height;

    public Shot(string name)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(Player.Folder, name)));
        pixels = texture.GetPixels32(); Width = texture.width; Height = texture.height;
    }

    public Color32 this[int x, int y] => pixels[(Height - 1 - y) * Width + x];

    public int Count(Func<Color32, bool> match)
    {
        int count = 0;
        foreach (Color32 pixel in pixels) if (match(pixel)) count++;
        return count;
    }

    // left, top, right, bottom (inclusive) of the pixels that match, or all -1 when none does
    public (int, int, int, int) Box(Func<Color32, bool> match)
    {
        int left = -1, top = -1, right = -1, bottom = -1;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (match(this[x, y]))
                {
                    if (top < 0) top = y;
                    bottom = y;
                    left = left < 0 ? x : Math.Min(left, x);
                    right = Math.Max(right, x);
                }
        return (left, top, right, bottom);
    }
}
