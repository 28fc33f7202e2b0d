/*
 * Defines the plugin's settings, each bound with a default and sometimes a range into a static
 * entry that the rest of the code reads. Awake binds every entry, saves the file once and then
 * creates a hidden manager object that persists across scene loads. Saving is never automatic:
 * SaveConfig writes the file and records its last-write time, and ReloadIfChangedOutside compares
 * the file's current time with that record and reloads when they differ. Both helpers go through
 * Instance, so they only work after Awake has run.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace WebcamMasks
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "webcammasks.repo";
        public const string Name = "WebcamMasks";
        public const string Version = "1.3.0";

        /// <summary>
        /// Set in Awake. SaveConfig and ReloadIfChangedOutside dereference it, so calling them
        /// before Awake throws.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> WebcamEnabled;
        internal static ConfigEntry<string> CameraName;
        internal static ConfigEntry<KeyCode> SetupKey;

        internal static ConfigEntry<bool> Wearing;
        internal static ConfigEntry<KeyCode> WearKey;
        internal static ConfigEntry<bool> HideHeadCosmetics;
        internal static ConfigEntry<int> HeadMode;
        internal static ConfigEntry<float> HeadStretch;

        internal static ConfigEntry<int> SendFps;
        internal static ConfigEntry<int> Resolution;
        internal static ConfigEntry<int> JpegQuality;

        internal static ConfigEntry<bool> AutoFrame;
        internal static ConfigEntry<float> AutoTightness;
        internal static ConfigEntry<float> AutoHeight;

        internal static ConfigEntry<float> Zoom;
        internal static ConfigEntry<float> PanX;
        internal static ConfigEntry<float> PanY;
        internal static ConfigEntry<float> Rotation;
        internal static ConfigEntry<bool> Mirror;
        internal static ConfigEntry<float> Brightness;
        internal static ConfigEntry<int> Shape;

        internal static ConfigEntry<float> DisplaySize;
        internal static ConfigEntry<float> DisplayOffsetX;
        internal static ConfigEntry<float> DisplayOffsetY;
        internal static ConfigEntry<float> DisplayDepth;

        /// <summary>
        /// UTC last-write time of the config file as of our own last save or reload. It holds the
        /// default DateTime until the first successful read.
        /// </summary>
        static DateTime configStamp;

        internal static void SaveConfig()
        {
            Instance.Config.Save();
            // Taking the stamp right after our own write keeps that write from looking like an
            // outside change. If reading the time fails, the old stamp stays, and the next
            // ReloadIfChangedOutside sees a different time and reloads the file.
            try { configStamp = System.IO.File.GetLastWriteTimeUtc(Instance.Config.ConfigFilePath); }
            catch { /* ignore */ }
        }

        // If the file changes from the outside, reload it instead of writing our
        // stale copy back on top.
        internal static void ReloadIfChangedOutside()
        {
            try
            {
                DateTime stamp = System.IO.File.GetLastWriteTimeUtc(Instance.Config.ConfigFilePath);
                // Equal times mean nobody has written the file since we last saved or reloaded it.
                if (stamp == configStamp) return;
                // The stamp is stored before Reload, so a reload that throws is not retried on
                // every call. It runs again only after the next write to the file.
                configStamp = stamp;
                Instance.Config.Reload();
                Log.LogInfo("Settings reloaded (changed outside the game).");
            }
            catch (Exception e)
            {
                Log.LogWarning("Settings reload failed: " + e.Message);
            }
        }

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Write at known moments (SaveConfig) instead of on every Bind/key press,
            // so external edits are never overwritten silently.
            Config.SaveOnConfigSet = false;

            // Bind returns the value already in the file for this section and key, or the default
            // when the key is missing.
            WebcamEnabled = Config.Bind("General", "WebcamEnabled", true,
                "Turn your webcam on/off. When off, nothing is captured or sent.");
            CameraName = Config.Bind("General", "CameraName", "",
                "Webcam device name. Empty = first camera found. Can be changed in the in-game setup window.");
            SetupKey = Config.Bind("General", "SetupKey", KeyCode.F8,
                "Key that opens the face setup window.");
            Wearing = Config.Bind("General", "WearingMask", true,
                "Whether you wear the webcam mask.");
            HideHeadCosmetics = Config.Bind("General", "HideHeadCosmetics", true,
                "While the webcam mask is on, hide hats, ears, glasses, face items and custom head shapes (normal robot head is shown).");
            HeadMode = Config.Bind("General", "HeadMode", 0,
                "0 = flat webcam mask in front of the face, 1 = screen head: the head gets taller and the webcam wraps around its front, 2 = head texture: the webcam is painted onto the head itself.");
            HeadStretch = Config.Bind("General", "HeadStretch", 1.3f,
                "Screen head: how much taller the head gets (1 = normal).");
            WearKey = Config.Bind("General", "WearKey", KeyCode.F9,
                "Key that puts the webcam mask on or takes it off.");

            // The range clamps values read from the file or set in code. For example, SendFps = 30
            // in the file becomes 20.
            SendFps = Config.Bind("Network", "SendFps", 10,
                new ConfigDescription("Webcam frames sent per second.",
                    new AcceptableValueRange<int>(2, 20)));
            Resolution = Config.Bind("Network", "Resolution", 128,
                new ConfigDescription("Size of the square picture that is sent.",
                    new AcceptableValueRange<int>(64, 256)));
            JpegQuality = Config.Bind("Network", "JpegQuality", 60,
                new ConfigDescription("JPEG quality of sent frames.",
                    new AcceptableValueRange<int>(20, 95)));

            AutoFrame = Config.Bind("Face", "AutoFrame", false,
                "Find your face in the webcam and keep it centered in the mask automatically.");
            AutoTightness = Config.Bind("Face", "AutoTightness", 1f,
                "Auto-frame: how big your face is inside the mask.");
            AutoHeight = Config.Bind("Face", "AutoHeight", 0f,
                "Auto-frame: move your face up/down inside the mask.");
            // These entries have no range, so any float in the file is used unchanged.
            Zoom = Config.Bind("Face", "Zoom", 1.4f, "");
            PanX = Config.Bind("Face", "PanX", 0f, "");
            PanY = Config.Bind("Face", "PanY", 0f, "");
            Rotation = Config.Bind("Face", "Rotation", 0f, "");
            Mirror = Config.Bind("Face", "Mirror", false, "");
            Brightness = Config.Bind("Face", "Brightness", 1f, "");
            // Values 0 to 3 fit the two shape bits that Placement.PackShapeByte keeps with Shape &
            // 3.
            Shape = Config.Bind("Face", "Shape", 0, "0 = oval, 1 = circle, 2 = rounded square, 3 = square");

            DisplaySize = Config.Bind("Placement", "Size", 1f, "");
            DisplayOffsetX = Config.Bind("Placement", "OffsetX", 0f, "");
            DisplayOffsetY = Config.Bind("Placement", "OffsetY", 0f, "");
            DisplayDepth = Config.Bind("Placement", "Depth", 0f, "");

            // One save after all the binds writes any missing keys with their defaults and sets
            // configStamp.
            SaveConfig();

            var go = new GameObject("WebcamMasks.Manager");
            // DontDestroyOnLoad keeps the manager alive across scene loads, and HideAndDontSave
            // keeps it out of the hierarchy and out of saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<WebcamManager>();

            Log.LogInfo($"{Name} {Version} loaded. {WearKey.Value} = put mask on/off, {SetupKey.Value} = face setup.");
        }
    }
}
