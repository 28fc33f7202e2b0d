/*
 * Tests the local mask picture and how it shows on the player's own robot. Pressing the wear key
 * must save only the wearing flag and keep edits other tools made to the file. The built texture
 * must follow the Resolution, Shape, Mirror and Brightness settings. Three head modes are covered:
 * a flat mask that hides the hat, a stretched screen head that is restored afterwards, and copied
 * head meshes.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WebcamMasks.Tests
{
    public class OwnPictureTests
    {
        [Fact]
        public void WearKeyFlipsAndSavesWearingKeepingAnOutsideEdit()
        {
            Harness.Start(null, ("a.png", Harness.Halves()));
            Scene.Frames(2);
            // Zoom is changed in the file behind the plugin's back, and saving the wear flag must
            // not overwrite it.
            Harness.EditOutside("Zoom", "2");
            Input.Press(KeyCode.F9);
            Scene.Frames(1);

            Assert.False(Plugin.Wearing.Value);
            var text = File.ReadAllText(Harness.ConfigPath);
            Assert.Contains("WearingMask = false", text);
            Assert.Contains("Zoom = 2", text);
            Assert.True(Harness.Logged("Webcam mask off."));
        }

        [Fact]
        public void OwnPictureHasResolutionShapeAndSettingsColours()
        {
            Harness.Start("[Network]\nResolution = 64\n", ("a.png", Harness.Halves()));
            Scene.Frames(2);
            Assert.True(Harness.Logged("Webcam opened: a.png"));
            Assert.Equal(64, Harness.Own.width);
            Assert.Equal(64, Harness.Own.height);
            // A point near the corner lies outside the default shape, so it must be transparent.
            Assert.Equal(0, Harness.Pixel(Harness.Own, 0.02f, 0.02f).a);
            // The test image has a skin-coloured left half and a background right half.
            Assert.Equal(Harness.Skin, Harness.Pixel(Harness.Own, 0.3f, 0.5f));
            Assert.Equal(Harness.Background, Harness.Pixel(Harness.Own, 0.7f, 0.5f));

            Plugin.Mirror.Value = true;
            Plugin.Brightness.Value = 0.5f;
            Scene.Frames(1);
            var c = Harness.Pixel(Harness.Own, 0.7f, 0.5f);
            // Mirroring moves the skin half to the right, and Brightness 0.5 halves each channel
            // with integer division.
            Assert.Equal((Harness.Skin.r / 2, Harness.Skin.g / 2, Harness.Skin.b / 2), (c.r, c.g, c.b));

            Plugin.Shape.Value = 3;
            Scene.Frames(1);
            // Shape 3 must cover a point that the default shape leaves transparent.
            Assert.NotEqual(0, Harness.Pixel(Harness.Own, 0.06f, 0.06f).a);
        }

        [Fact]
        public void FlatMaskShowsFeedAndHidesHatUntilFeedStops()
        {
            Harness.Start(null, ("a.png", Harness.Halves()));
            Scene.Frames(3);
            var hat = Scene.Own.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "HatMesh");
            Assert.Same(Harness.Own, Scene.Shown(Scene.Own));
            Assert.Same(Harness.Own, Scene.Shown(Scene.Menu));
            // While the mask shows, the hat must not render, whether through its enabled flag,
            // forced-off rendering or an inactive object.
            Assert.False(hat.enabled && !hat.forceRenderingOff && hat.gameObject.activeInHierarchy);

            Input.Press(KeyCode.F9);
            // Ninety frames let the own feed go stale, after which the mask is removed and the hat
            // must render again.
            Scene.Frames(90);
            Assert.Null(Scene.Shown(Scene.Own));
            Assert.True(hat.enabled && !hat.forceRenderingOff && hat.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ScreenHeadStretchesHeadPartsAndRestoresThem()
        {
            Harness.Start("[General]\nHeadMode = 1\nHeadStretch = 2\n", ("a.png", Harness.Halves()));
            var top = Scene.Own.GetComponentsInChildren<Transform>().First(t => t.name == "HeadTop");
            // The HeadTop part's scale and position are stored so the test can check they return
            // exactly to these values.
            var rest = (top.localScale, top.localPosition);
            Scene.Frames(40);
            Assert.True(Harness.Logged("Screen head on own robot"));
            Assert.NotEqual(rest, (top.localScale, top.localPosition));
            Assert.Same(Harness.Own, Scene.Shown(Scene.Own));

            Input.Press(KeyCode.F9);
            Scene.Frames(90);
            // Turning the mask off must put HeadTop back exactly as it was.
            Assert.Equal(rest, (top.localScale, top.localPosition));
            Assert.Null(Scene.Shown(Scene.Own));
        }

        [Fact]
        public void HeadTextureCopiesEveryHeadMeshUnreadableIncluded()
        {
            Harness.Start("[General]\nHeadMode = 2\n", ("a.png", Harness.Halves()));
            Scene.Frames(3);
            // Both head meshes must be copied, including one whose mesh cannot be read.
            Assert.True(Harness.Logged("Head texture: 2 head mesh(es) copied on own robot."));
            var copies = Scene.Own.GetComponentsInChildren<MeshRenderer>().Where(r => r.name == "WebcamHeadTexture").ToArray();
            // Each copy sits under its source part, in the order HeadTop, then HeadBottom.
            Assert.Equal(new[] { "HeadTop", "HeadBottom" }, copies.Select(r => r.transform.parent.name));
            Assert.Same(Harness.Own, Scene.Shown(Scene.Own));
        }
    }
}
