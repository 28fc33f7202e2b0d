/*
 * Checks automatic framing of the own webcam picture. Each test writes a settings file and a
 * picture with a skin-coloured oval right of and above the centre, then runs thirty frames. It
 * then reads pixels of the own feed to judge where the oval lands, how large it grows, and what
 * follows a change of setting.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace WebcamMasks.Tests
{
    public class AutoFrameTests
    {
        // A skin-coloured face off to the right and up of a 128 x 96 picture.
        static Texture2D OffCentre(Color32? colour = null) => Harness.Face(128, 96, 96, 64, 14, 14, colour);

        static int SkinPixels() => Harness.Own.GetPixels32().Count(c => c.Equals(Harness.Skin));

        [Fact]
        public void AutoFrameCentresTheFaceAndOffGoesBackAtOnce()
        {
            Harness.Start("[Face]\nAutoFrame = true\nAutoTightness = 0.5\n", ("a.png", OffCentre()));
            Scene.Frames(30);
            Assert.Equal(Harness.Skin, Harness.Pixel(Harness.Own, 0.5f, 0.5f));
            Assert.Equal(Harness.Background, Harness.Pixel(Harness.Own, 0.5f, 0.05f));

            Plugin.AutoFrame.Value = false;
            Scene.Frames(1);
            Assert.Equal(Harness.Background, Harness.Pixel(Harness.Own, 0.5f, 0.5f));
        }

        [Fact]
        public void TighterMakesTheFaceLarger()
        {
            Harness.Start("[Face]\nAutoFrame = true\nAutoTightness = 0.5\n", ("a.png", OffCentre()));
            Scene.Frames(30);
            int loose = SkinPixels();
            Plugin.AutoTightness.Value = 1.5f;
            Scene.Frames(1);
            // Raising AutoTightness from 0.5 to 1.5 must more than double the oval's pixel count
            // within a single frame.
            Assert.True(SkinPixels() > loose * 2);
        }

        [Fact]
        public void NoSkinLeavesTheCropWhereItWas()
        {
            var green = new Color32(40, 200, 40, 255);
            Harness.Start("[Face]\nAutoFrame = true\nAutoTightness = 0.5\n", ("a.png", OffCentre()), ("b.png", OffCentre(green)));
            Scene.Frames(30);
            Plugin.CameraName.Value = "b.png";
            // The second camera shows the same oval in green, which is not skin colour, so the
            // test expects the crop set on the first camera to stay and still put the oval at the
            // centre.
            Scene.Frames(10);
            Assert.True(Harness.Logged("Webcam opened: b.png"));
            Assert.Equal(green, Harness.Pixel(Harness.Own, 0.5f, 0.5f));
        }
    }
}
