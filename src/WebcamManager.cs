/*
 * Holds per-wearer mask data. Placement packs shape, head mode and stretch into one byte and
 * unpacks them again. Feed keeps a wearer's textures and placement, plus the time of the last
 * frame, which decides whether the feed is fresh.
 */
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace WebcamMasks
{
    // Display placement of a person's mask.
    internal struct Placement
    {
        public int Shape;
        // 0 = flat in front of the face, 1 = screen head (taller + wraps around the
        // front), 2 = painted onto the head.
        public int Mode;
        public float Stretch;   // screen head: how much taller you get (1 = normal).
        public float Size;      // 1 = default
        public float OffsetX;
        public float OffsetY;
        public float Depth;
        public bool HideCosmetics;   // hide hats and other head cosmetics while the mask is on

        public byte PackShapeByte()
        {
            // Stretch is stored in steps of 0.1 in four bits, so it covers 1.0 to 2.5. For
            // example, Stretch 1.3 with Mode 1 and Shape 0 gives 3, and the byte is 0 | 3<<2 |
            // 1<<6 = 76. Mode 0 always sends 0, which unpacks as 1.0.
            int stretchBits = Mode == 0 ? 0 : Mathf.Clamp(Mathf.RoundToInt((Stretch - 1f) / 0.1f), 0, 15);
            return (byte)((Shape & 3) | (stretchBits << 2) | ((Mode & 3) << 6));
        }

        public void UnpackShapeByte(byte b)
        {
            Shape = b & 3;
            Stretch = 1f + ((b >> 2) & 0xF) * 0.1f;
            Mode = (b >> 6) & 3;
        }
    }

    // One wearer's webcam picture as seen by someone: a decode texture and a
    // display texture.
    internal class Feed
    {
        public Texture2D Display;
        public Texture2D Decode;
        public Placement Placement;
        /// <summary>
        /// Starting far in the past keeps Fresh false until the first frame arrives. After that,
        /// Fresh stays true for 2.5 seconds of unscaled time after each frame.
        /// </summary>
        public float LastFrameTime = -100f;
        public bool Fresh { get { return (Time.unscaledTime - LastFrameTime) < 2.5f; } }
    }

    // Keeps every wearer's feed and the list of face screens.
    internal class WebcamManager : MonoBehaviour
    {
        internal static WebcamManager Instance;
        internal static readonly List<FaceScreen> Screens = new List<FaceScreen>();

        private readonly Feed local = new Feed();
        private readonly Dictionary<int, Feed> remote = new Dictionary<int, Feed>();

        private void Awake()
        {
            Instance = this;
        }

        // -1 = the own feed, else that actor's feed, or null before its first frame.
        internal Feed GetFeed(int actor)
        {
            if (actor == -1) return local;
            return remote.TryGetValue(actor, out var feed) ? feed : null;
        }
    }
}
