/*
 * Tests the face setup window opened with F8. Opening the window must reload the config from disk
 * and log each screen that shows a mask. Settings changed in the window must take effect at once,
 * but only the Save button may write them to the file. Choosing another device from the listed
 * webcams must switch the camera and its picture.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WebcamMasks.Tests
{
    public class SetupWindowTests
    {
        /// <summary>
        /// F8 toggles the window, so each call opens or closes it, and one frame lets the change
        /// apply.
        /// </summary>
        static void Open()
        {
            Input.Press(KeyCode.F8);
            Scene.Frames(1);
        }

        [Fact]
        public void SetupKeyOpensWindowReloadsOutsideEditAndDescribesEveryScreen()
        {
            Harness.Start(null, ("a.png", Harness.Halves()));
            Scene.Frames(2);
            Harness.EditOutside("Shape", "3");
            Open();

            Assert.Equal(3, Plugin.Shape.Value);
            Assert.Contains(GUI.Controls, c => c.Kind == "window" && c.Text == "Face setup");
            // Actor -1 stands for the local player. It shows up both on the menu screen and on the
            // own robot, while actor 2 is the other robot.
            Assert.True(Harness.Logged("MENU actor=-1"));
            Assert.True(Harness.Logged("ROBOT actor=-1"));
            Assert.True(Harness.Logged("ROBOT actor=2"));

            Open();
            // A second press closes the window, so no GUI controls remain.
            Assert.Empty(GUI.Controls);
        }

        [Fact]
        public void ChangesTakeEffectAtOnceAndOnlySaveWritesThemNotClosing()
        {
            Harness.Start(null, ("a.png", Harness.Halves()));
            Scene.Frames(2);
            Open();
            var before = File.ReadAllText(Harness.ConfigPath);
            GUI.Click("Mirror");
            GUI.Set("Size", 2f);
            Scene.Frames(2);
            Assert.Equal(2f, WebcamManager.Instance.GetFeed(-1).Placement.Size);
            // Clicking Mirror turns it on, so the right half now shows skin without saving.
            Assert.Equal(Harness.Skin, Harness.Pixel(Harness.Own, 0.7f, 0.5f));
            Open();
            // Closing the window alone must leave the config file byte for byte unchanged.
            Assert.Equal(before, File.ReadAllText(Harness.ConfigPath));

            Open();
            GUI.Click("Save");
            Scene.Frames(1);
            var text = File.ReadAllText(Harness.ConfigPath);
            Assert.Contains("Mirror = true", text);
            Assert.Contains("Size = 2", text);
        }

        [Fact]
        public void PickingAnotherDeviceSwitchesTheWebcam()
        {
            Harness.Start(null, ("a.png", Harness.Halves()), ("b.png", Harness.Face(32, 32, 16, 16, 100, 100)));
            Scene.Frames(2);
            Open();
            // Each device button is labelled with its file name, listed in the order the devices
            // were given.
            Assert.Equal(new[] { "a.png", "b.png" }, GUI.Controls.Where(c => c.Kind == "button" && c.Text.EndsWith(".png")).Select(c => c.Text));
            GUI.Click("b.png");
            Scene.Frames(2);

            Assert.Equal("b.png", Plugin.CameraName.Value);
            Assert.True(Harness.Logged("Webcam opened: b.png"));
            Assert.Equal(Harness.Skin, Harness.Pixel(Harness.Own, 0.7f, 0.5f));
        }
    }
}
