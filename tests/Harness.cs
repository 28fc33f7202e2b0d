// Starts the example's scene in a folder of the test's own, with the settings file and webcam
// pictures a test asks for.
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebcamMasks.Tests
{
    internal static class Harness
    {
        internal static readonly Color32 Skin = new Color32(225, 172, 140, 255);
        internal static readonly Color32 Background = new Color32(60, 90, 140, 255);

        internal static string ConfigPath => Path.GetFullPath("BepInEx/config/webcammasks.repo.cfg");

        // A new folder as the current one, the settings file if given, then the scene.
        internal static void Start(string settings = null, params (string File, Texture2D Picture)[] pictures)
        {
            var dir = Path.Combine(Path.GetTempPath(), "webcammasks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "webcam"));
            Directory.SetCurrentDirectory(dir);
            Environment.SetEnvironmentVariable("WEBCAM_DIR", Path.Combine(dir, "webcam"));
            foreach (var (file, picture) in pictures)
                File.WriteAllBytes(Path.Combine(dir, "webcam", file), picture.EncodeToPNG());
            if (settings != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, settings);
            }
            lock (ManualLogSource.Lines) ManualLogSource.Lines.Clear();
            Scene.Start();
        }

        // A w x h picture of the background with a skin-coloured oval of radii rx, ry at (cx, cy).
        internal static Texture2D Face(int w, int h, float cx, float cy, float rx, float ry, Color32? skin = null)
        {
            var t = new Texture2D(w, h);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float dx = (x + 0.5f - cx) / rx, dy = (y + 0.5f - cy) / ry;
                    px[y * w + x] = dx * dx + dy * dy <= 1f ? skin ?? Skin : Background;
                }
            t.SetPixels32(px);
            return t;
        }

        // The left half skin, the right half background.
        internal static Texture2D Halves() => Face(64, 64, 0, 32, 32, 1000);

        // The own picture, as the own robot's mask shows it.
        internal static Texture2D Own => WebcamManager.Instance.GetFeed(-1).Display;

        internal static bool Logged(string text)
        {
            lock (ManualLogSource.Lines) return ManualLogSource.Lines.Any(l => l.Contains(text));
        }

        // Edits one "Key = value" line of the settings file, as someone outside the game would.
        internal static void EditOutside(string key, string value)
        {
            var lines = File.ReadAllLines(ConfigPath).Select(l => l.StartsWith(key + " =") ? $"{key} = {value}" : l);
            File.WriteAllLines(ConfigPath, lines);
            File.SetLastWriteTimeUtc(ConfigPath, DateTime.UtcNow.AddSeconds(5));
        }

        internal static Color32 Pixel(Texture2D t, float u, float v) =>
            t.GetPixels32()[Mathf.Min(t.height - 1, (int)(v * t.height)) * t.width + Mathf.Min(t.width - 1, (int)(u * t.width))];
    }
}
