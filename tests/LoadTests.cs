/*
 * Checks the first load of the mod from a config that holds only a network rate. Every other
 * setting must be written out with its default. The configured send rate of 30 must be held to 20.
 * The manager object must exist, and the load message must be logged.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WebcamMasks.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadWritesEveryKeyClampsRangesCreatesManagerAndLogs()
        {
            Harness.Start("[Network]\nSendFps = 30\n");

            var text = File.ReadAllText(Harness.ConfigPath);
            foreach (var line in new[] { "WebcamEnabled = true", "CameraName = ", "SetupKey = F8", "WearingMask = true",
                "HideHeadCosmetics = true", "HeadMode = 0", "HeadStretch = 1.3", "WearKey = F9", "Resolution = 128",
                "JpegQuality = 60", "AutoFrame = false", "AutoTightness = 1", "AutoHeight = 0", "Zoom = 1.4", "PanX = 0",
                "PanY = 0", "Rotation = 0", "Mirror = false", "Brightness = 1", "Shape = 0", "Size = 1", "OffsetX = 0",
                "OffsetY = 0", "Depth = 0" })
                Assert.Contains(line, text);
            // The config asks for 30, but the loaded value must come back as 20, so the rate is
            // clamped on load.
            Assert.Equal(20, Plugin.SendFps.Value);
            Assert.True(WebcamManager.Instance);
            Assert.Equal("WebcamMasks.Manager", WebcamManager.Instance.gameObject.name);
            Assert.True(Harness.Logged("[Info   :WebcamMasks] WebcamMasks 1.3.0 loaded. F9 = put mask on/off, F8 = face setup."));
        }
    }
}
