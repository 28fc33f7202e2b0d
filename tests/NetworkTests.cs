/*
 * Tests the exchange of mask pictures over Photon. A local webcam's frames must reach the other
 * robot with their shape, size and cosmetics flag. The picture must vanish again once no new
 * frames arrive. Sending must respect the SendFps limit and stop when the mask is off. Events with
 * another code or a payload of the wrong shape must not create a feed.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace WebcamMasks.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// JPEG encoding shifts colours slightly, so each colour channel may differ by up to 12
        /// either way. Alpha is not compared.
        /// </summary>
        static void Near(Color32 expected, Color32 actual)
        {
            Assert.InRange(actual.r, expected.r - 12, expected.r + 12);
            Assert.InRange(actual.g, expected.g - 12, expected.g + 12);
            Assert.InRange(actual.b, expected.b - 12, expected.b + 12);
        }

        [Fact]
        public void RoundTripGivesOtherRobotThePictureShapeAndPlacementUntilItGoesStale()
        {
            Harness.Start(null, ("a.png", Harness.Halves()));
            Plugin.Shape.Value = 1;
            Plugin.DisplaySize.Value = 1.5f;
            Plugin.HideHeadCosmetics.Value = false;
            Scene.Frames(3);

            // Actor 2 is the other robot, and its feed is built only from the received event.
            var feed = WebcamManager.Instance.GetFeed(2);
            Assert.Equal((1, 1.5f, false), (feed.Placement.Shape, feed.Placement.Size, feed.Placement.HideCosmetics));
            Near(Harness.Skin, Harness.Pixel(feed.Display, 0.3f, 0.5f));
            Near(Harness.Background, Harness.Pixel(feed.Display, 0.7f, 0.5f));
            // Pixel (0.1, 0.1) falls outside shape 1, so the received picture must be fully
            // transparent there.
            Assert.Equal(0, Harness.Pixel(feed.Display, 0.1f, 0.1f).a);
            Assert.Same(feed.Display, Scene.Shown(Scene.Other));

            Plugin.Wearing.Value = false;
            // After wearing is turned off, the feed must still count as fresh 72 frames later but
            // stale 6 frames after that. This pins the staleness limit between those two counts.
            Scene.Frames(72);
            Assert.True(feed.Fresh);
            Scene.Frames(6);
            Assert.False(feed.Fresh);
            Assert.Null(Scene.Shown(Scene.Other));
        }

        [Fact]
        public void SendsToOthersAtMostSendFpsASecondAndNothingWhenNotWearing()
        {
            Harness.Start(null, ("a.png", Harness.Halves()));
            Plugin.SendFps.Value = 5;
            for (int i = 0; i < 30; i++) Engine.Frame(Scene.Step);
            // With SendFps at 5, thirty engine frames must raise exactly 5 events, each sent only
            // to other players.
            Assert.Equal(5, PhotonNetwork.Raised.Count);
            Assert.All(PhotonNetwork.Raised, r => Assert.Equal(ReceiverGroup.Others, r.Options.Receivers));

            PhotonNetwork.Raised.Clear();
            Plugin.Wearing.Value = false;
            Scene.Frames(30);
            Assert.Empty(PhotonNetwork.Raised);
        }

        [Fact]
        public void OtherEventCodesAndForeignPayloadsAreIgnored()
        {
            Harness.Start(null, ("a.png", Harness.Halves()));
            Plugin.Wearing.Value = false;
            Scene.Frames(2);
            var picture = Harness.Halves().EncodeToJPG(60);
            // Event code 1 carries a well-formed payload but must be ignored because its code
            // differs.
            PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = 1, Sender = 3, CustomData = new object[] { picture, (byte)0, 1f, 0f, 0f, 0f, true } });
            // This payload is a string rather than an object array.
            PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = 177, Sender = 3, CustomData = "hello" });
            // Here the second element is a boxed int, not a byte, so the type check must reject
            // the whole payload.
            PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = 177, Sender = 3, CustomData = new object[] { picture, 0, 1f, 0f, 0f, 0f, true } });
            Assert.Null(WebcamManager.Instance.GetFeed(3));
        }
    }
}
