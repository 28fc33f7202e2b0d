/*
 * Holds per-wearer mask data. Placement packs shape, head mode and stretch into one byte and
 * unpacks them again. Feed keeps a wearer's textures and placement, plus the time of the last
 * frame, which decides whether the feed is fresh.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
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

    // Keeps every wearer's feed and the list of face screens. Each frame it reads the keys, opens
    // the webcam, and turns each new webcam frame into the own picture, which it sends to the room;
    // about once a second it gives every robot without a face screen one. Pictures that others
    // send arrive in OnEvent.
    internal class WebcamManager : MonoBehaviour
    {
        // The Photon event code of a picture with its placement.
        private const byte FrameEvent = 177;

        internal static WebcamManager Instance;
        internal static readonly List<FaceScreen> Screens = new List<FaceScreen>();

        private readonly Feed local = new Feed();
        private readonly Dictionary<int, Feed> remote = new Dictionary<int, Feed>();

        private WebCamTexture cam;
        // CameraName as it was when the webcam was last opened; a different value reopens it.
        private string camName;
        private bool noDeviceLogged;
        private float nextScan;
        private float nextSend;
        // Auto-frame: the eased face centre and size in webcam pixels; 0 = not yet found.
        private float autoX, autoY, autoSize;
        private bool showWindow;
        private Rect windowRect = new Rect(20, 20, 320, 640);

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        private void OnDestroy()
        {
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            StopCam();
        }

        // -1 = the own feed, else that actor's feed, or null before its first frame.
        internal Feed GetFeed(int actor)
        {
            if (actor == -1) return local;
            return remote.TryGetValue(actor, out var feed) ? feed : null;
        }

        private void Update()
        {
            if (Input.GetKeyDown(Plugin.WearKey.Value))
            {
                Plugin.ReloadIfChangedOutside();
                Plugin.Wearing.Value = !Plugin.Wearing.Value;
                Plugin.SaveConfig();
                Plugin.Log.LogInfo(Plugin.Wearing.Value ? "Webcam mask on." : "Webcam mask off.");
            }

            if (Input.GetKeyDown(Plugin.SetupKey.Value))
            {
                showWindow = !showWindow;
                if (showWindow)
                {
                    Plugin.ReloadIfChangedOutside();
                    foreach (var screen in Screens) Plugin.Log.LogInfo(screen.Describe());
                }
            }

            // New robots (the menu robot too) get their screen within a second.
            bool scan = Time.unscaledTime >= nextScan;
            if (scan)
            {
                nextScan = Time.unscaledTime + 1f;
                foreach (var v in FindObjectsOfType<PlayerAvatarVisuals>())
                    if (!v.GetComponent<FaceScreen>()) v.gameObject.AddComponent<FaceScreen>().Init(v);
            }

            // With no device found, opening is tried again once a second.
            if (!Plugin.WebcamEnabled.Value) StopCam();
            else if (cam != null ? camName != Plugin.CameraName.Value : scan) OpenCam();

            local.Placement = new Placement
            {
                Shape = Plugin.Shape.Value,
                Mode = Plugin.HeadMode.Value,
                Stretch = Plugin.HeadStretch.Value,
                Size = Plugin.DisplaySize.Value,
                OffsetX = Plugin.DisplayOffsetX.Value,
                OffsetY = Plugin.DisplayOffsetY.Value,
                Depth = Plugin.DisplayDepth.Value,
                HideCosmetics = Plugin.HideHeadCosmetics.Value,
            };
            // Not wearing: the own feed is not stamped, goes stale and its masks go away, and
            // nothing is sent; the picture is built only for the setup window's preview. With the
            // webcam off, cam is already stopped above, so no frame gets here.
            if (cam == null || !cam.didUpdateThisFrame || (!Plugin.Wearing.Value && !showWindow)) return;
            BuildPicture();
            if (!Plugin.Wearing.Value) return;
            local.LastFrameTime = Time.unscaledTime;
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + 1f / Plugin.SendFps.Value;
            var p = local.Placement;
            PhotonNetwork.RaiseEvent(FrameEvent,
                new object[] { local.Display.EncodeToJPG(Plugin.JpegQuality.Value), p.PackShapeByte(), p.Size, p.OffsetX, p.OffsetY, p.Depth, p.HideCosmetics },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendUnreliable);
        }

        // Another player's picture: decoded, cut to its shape and stamped in that actor's feed.
        private void OnEvent(EventData e)
        {
            if (e.Code != FrameEvent || !(e.CustomData is object[] d) || d.Length != 7 || !(d[0] is byte[] jpg) ||
                !(d[1] is byte shape) || !(d[2] is float size) || !(d[3] is float offsetX) || !(d[4] is float offsetY) ||
                !(d[5] is float depth) || !(d[6] is bool hide))
                return;
            if (!remote.TryGetValue(e.Sender, out var feed)) remote[e.Sender] = feed = new Feed();
            if (!feed.Decode) feed.Decode = new Texture2D(2, 2);
            if (!feed.Decode.LoadImage(jpg)) return;
            var p = new Placement { Size = size, OffsetX = offsetX, OffsetY = offsetY, Depth = depth, HideCosmetics = hide };
            p.UnpackShapeByte(shape);
            ShapeInto(feed, feed.Decode.GetPixels32(), feed.Decode.width, feed.Decode.height, p.Shape);
            feed.Placement = p;
            feed.LastFrameTime = Time.unscaledTime;
        }

        private void OnGUI()
        {
            if (showWindow) windowRect = GUILayout.Window(177, windowRect, DrawWindow, "Face setup");
        }

        // The face setup window. Every change takes effect in the next frame; only Save writes the file.
        private void DrawWindow(int id)
        {
            GUILayout.Label("Webcam");
            foreach (var d in WebCamTexture.devices)
                if (GUILayout.Button(d.name)) Plugin.CameraName.Value = d.name;
            Plugin.WebcamEnabled.Value = GUILayout.Toggle(Plugin.WebcamEnabled.Value, "Webcam on");
            Plugin.Wearing.Value = GUILayout.Toggle(Plugin.Wearing.Value, "Wear the mask");
            Plugin.HideHeadCosmetics.Value = GUILayout.Toggle(Plugin.HideHeadCosmetics.Value, "Hide head cosmetics");
            GUILayout.Label("Head mode");
            Plugin.HeadMode.Value = GUILayout.Toolbar(Plugin.HeadMode.Value, new[] { "Flat", "Screen head", "Head texture" });
            if (Plugin.HeadMode.Value == 1) Slider("Head stretch", Plugin.HeadStretch, 1f, 2.5f);
            Plugin.AutoFrame.Value = GUILayout.Toggle(Plugin.AutoFrame.Value, "Auto-frame");
            Slider("Auto tightness", Plugin.AutoTightness, 0.5f, 3f);
            Slider("Auto height", Plugin.AutoHeight, -0.5f, 0.5f);
            Slider("Zoom", Plugin.Zoom, 1f, 4f);
            Slider("Pan X", Plugin.PanX, -1f, 1f);
            Slider("Pan Y", Plugin.PanY, -1f, 1f);
            Slider("Rotation", Plugin.Rotation, -180f, 180f);
            Plugin.Mirror.Value = GUILayout.Toggle(Plugin.Mirror.Value, "Mirror");
            Slider("Brightness", Plugin.Brightness, 0f, 2f);
            GUILayout.Label("Shape");
            Plugin.Shape.Value = GUILayout.Toolbar(Plugin.Shape.Value, new[] { "Oval", "Circle", "Rounded square", "Square" });
            Slider("Size", Plugin.DisplaySize, 0.2f, 3f);
            Slider("Offset X", Plugin.DisplayOffsetX, -1f, 1f);
            Slider("Offset Y", Plugin.DisplayOffsetY, -1f, 1f);
            Slider("Depth", Plugin.DisplayDepth, -1f, 1f);
            GUILayout.Box(local.Display);
            if (GUILayout.Button("Save")) Plugin.SaveConfig();
            GUI.DragWindow();
        }

        private static void Slider(string label, ConfigEntry<float> entry, float min, float max)
        {
            GUILayout.Label(label);
            entry.Value = GUILayout.HorizontalSlider(entry.Value, min, max);
        }

        // Opens the device named CameraName, or the first one when it is empty or not found.
        private void OpenCam()
        {
            StopCam();
            camName = Plugin.CameraName.Value;
            var devices = WebCamTexture.devices;
            if (devices.Length == 0)
            {
                if (!noDeviceLogged) Plugin.Log.LogWarning("No webcam found.");
                noDeviceLogged = true;
                return;
            }
            var name = devices[0].name;
            foreach (var d in devices)
                if (d.name == camName) name = d.name;
            cam = new WebCamTexture(name);
            cam.Play();
            Plugin.Log.LogInfo($"Webcam opened: {name}");
        }

        private void StopCam()
        {
            if (cam == null) return;
            cam.Stop();
            Destroy(cam);
            cam = null;
        }

        // The centred square of the webcam picture, zoomed, panned, turned, mirrored and
        // brightened into a Resolution x Resolution picture, then cut to the shape.
        private void BuildPicture()
        {
            int w = cam.width, h = cam.height, r = Plugin.Resolution.Value;
            var src = cam.GetPixels32();
            float side = Mathf.Min(w, h);
            float crop = side / Mathf.Max(0.05f, Plugin.Zoom.Value);
            float cx = w * 0.5f + Plugin.PanX.Value * side, cy = h * 0.5f + Plugin.PanY.Value * side;
            if (Plugin.AutoFrame.Value)
            {
                FindFace(src, w, h);
                crop = autoSize / Mathf.Max(0.05f, Plugin.AutoTightness.Value);
                cx = autoX;
                cy = autoY - Plugin.AutoHeight.Value * crop;
            }
            float angle = Plugin.Rotation.Value * Mathf.Deg2Rad, cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            float bright = Plugin.Brightness.Value;
            bool mirror = Plugin.Mirror.Value;
            var px = new Color32[r * r];
            for (int y = 0; y < r; y++)
                for (int x = 0; x < r; x++)
                {
                    // u and v run from -0.5 to 0.5 across the crop.
                    float u = (x + 0.5f) / r - 0.5f, v = (y + 0.5f) / r - 0.5f;
                    if (mirror) u = -u;
                    int sx = Mathf.Clamp(Mathf.FloorToInt(cx + (u * cos - v * sin) * crop), 0, w - 1);
                    int sy = Mathf.Clamp(Mathf.FloorToInt(cy + (u * sin + v * cos) * crop), 0, h - 1);
                    var c = src[sy * w + sx];
                    px[y * r + x] = new Color32((byte)Mathf.Clamp(c.r * bright, 0f, 255f),
                        (byte)Mathf.Clamp(c.g * bright, 0f, 255f), (byte)Mathf.Clamp(c.b * bright, 0f, 255f), 255);
                }
            ShapeInto(local, px, r, r, Plugin.Shape.Value);
        }

        // The skin-coloured pixels of a reduced grid of the webcam picture give the face's centre
        // and size (four standard deviations, the width of an even disc); the crop eases three
        // tenths of the way there each frame. With fewer than 8 skin pixels it stays where it was.
        private void FindFace(Color32[] src, int w, int h)
        {
            if (autoSize <= 0f)
            {
                autoX = w * 0.5f;
                autoY = h * 0.5f;
                autoSize = Mathf.Min(w, h);
            }
            int step = Mathf.Max(1, Mathf.Max(w, h) / 64), n = 0;
            double sx = 0, sy = 0, sxx = 0, syy = 0;
            for (int y = 0; y < h; y += step)
                for (int x = 0; x < w; x += step)
                {
                    var c = src[y * w + x];
                    if (c.r <= 95 || c.g <= 40 || c.b <= 20 || c.r <= c.g || c.r <= c.b || c.r - c.g <= 15 ||
                        c.r - Mathf.Min(c.g, c.b) <= 15)
                        continue;
                    n++;
                    sx += x; sy += y;
                    sxx += (double)x * x; syy += (double)y * y;
                }
            if (n < 8) return;
            double mx = sx / n, my = sy / n;
            float size = 4f * (float)System.Math.Sqrt(System.Math.Max(sxx / n - mx * mx, syy / n - my * my));
            autoX = Mathf.Lerp(autoX, (float)mx, 0.3f);
            autoY = Mathf.Lerp(autoY, (float)my, 0.3f);
            autoSize = Mathf.Lerp(autoSize, Mathf.Max(size, step), 0.3f);
        }

        // Cuts a picture to the shape into the feed's display texture, with the proportions of
        // FaceScreen.ComputeClearance: oval 0.8 wide by 0.98 high of the half size, circle 0.98,
        // the squares 0.93. Outside the shape the picture is transparent.
        private static void ShapeInto(Feed feed, Color32[] px, int w, int h, int shape)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // u and v run from 0 at the middle to 1 at the edge.
                    float u = Mathf.Abs((x + 0.5f) / w * 2f - 1f), v = Mathf.Abs((y + 0.5f) / h * 2f - 1f);
                    bool inside;
                    switch (shape)
                    {
                        case 0:
                            inside = (u / 0.8f) * (u / 0.8f) + (v / 0.98f) * (v / 0.98f) <= 1f;
                            break;
                        case 1:
                            inside = u * u + v * v <= 0.98f * 0.98f;
                            break;
                        case 2: // corners rounded with a radius of 0.3
                            float du = Mathf.Max(0f, u - 0.63f), dv = Mathf.Max(0f, v - 0.63f);
                            inside = u <= 0.93f && v <= 0.93f && du * du + dv * dv <= 0.09f;
                            break;
                        default:
                            inside = u <= 0.93f && v <= 0.93f;
                            break;
                    }
                    if (!inside) px[y * w + x] = default;
                }
            if (!feed.Display || feed.Display.width != w || feed.Display.height != h)
            {
                if (feed.Display) Destroy(feed.Display);
                feed.Display = new Texture2D(w, h);
            }
            feed.Display.SetPixels32(px);
            feed.Display.Apply();
        }
    }
}
