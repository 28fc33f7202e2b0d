/*
 * The host's part, as the game and BepInEx would play it: the layer table and a camera, the
 * loader's call that starts the plug-in, three robots (the menu robot, the own robot as actor 1
 * and another player's robot as actor 2) and a multiplayer room in which every event the own
 * player raises comes back as actor 2's, as if the other player sent the same picture.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using WebcamMasks;

public static class Scene
{
    public const float Step = 1f / 30f;
    public static PlayerAvatarVisuals Menu, Own, Other;

    // Starts a new scene: the plug-in loaded, the robots built, the room joined.
    public static void Start()
    {
        Engine.Reset();
        PhotonNetwork.Reset();
        LayerMask.Names[0] = "Default";
        LayerMask.Names[13] = "PlayerVisuals";
        LayerMask.Names[14] = "PlayerVisualsLocal";
        new GameObject("Main Camera").AddComponent<Camera>();

        Chainloader.LoadPlugin<Plugin>();

        SemiFunc.Multiplayer = true;
        PhotonNetwork.InRoom = true;
        Menu = Robot("Menu robot", new Vector3(-2, 0, 0), 0, true);
        Own = Robot("Own robot", new Vector3(0, 0, 0), PhotonNetwork.LocalPlayer.ActorNumber, false);
        Other = Robot("Other robot", new Vector3(2, 0, 0), 2, false);
    }

    // Runs n frames of game time; after each, the room delivers what was raised as actor 2's.
    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            Engine.Frame(Step);
            PhotonNetwork.DeliverRaisedAs(2);
        }
    }

    static Mesh Box(Vector3 size, bool readable = true)
    {
        var m = new Mesh { name = "Box" };
        var h = size * 0.5f;
        m.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)).ToArray();
        m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        m.RecalculateNormals();
        if (!readable) m.UploadMeshData(true);
        return m;
    }

    static Transform Part(string name, Transform parent, Vector3 localPos, Mesh mesh, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        if (mesh != null)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
        }
        return go.transform;
    }

    // A robot facing +z: a head of two parts (the lower one's mesh is not readable), two eyes in
    // front of it, and a hat above it.
    public static PlayerAvatarVisuals Robot(string name, Vector3 position, int actor, bool menu)
    {
        var root = new GameObject(name);
        root.transform.position = position;
        var head = Part("Head", root.transform, new Vector3(0, 1.5f, 0), null, 13);
        var top = Part("HeadTop", head, new Vector3(0, 0.08f, 0), Box(new Vector3(0.3f, 0.16f, 0.3f)), 13);
        var bottom = Part("HeadBottom", head, new Vector3(0, -0.08f, 0), Box(new Vector3(0.3f, 0.16f, 0.3f), false), 13);
        var eyes = root.AddComponent<PlayerEyes>();
        eyes.eyeLeft = Part("EyeLeft", head, new Vector3(-0.05f, 0.02f, 0.16f), Box(new Vector3(0.03f, 0.03f, 0.03f)), 13);
        eyes.eyeRight = Part("EyeRight", head, new Vector3(0.05f, 0.02f, 0.16f), Box(new Vector3(0.03f, 0.03f, 0.03f)), 13);

        var hatParent = Part("HatParent", root.transform, new Vector3(0, 1.66f, 0), null, 13);
        var hat = new GameObject("Hat").AddComponent<Cosmetic>();
        hat.transform.SetParent(hatParent, false);
        hat.type = SemiFunc.CosmeticType.HAT;
        hat.meshParents.Add(Part("HatMesh", hat.transform, new Vector3(0, 0.05f, 0), Box(new Vector3(0.2f, 0.1f, 0.2f)), 13));

        var cosmetics = root.AddComponent<PlayerCosmetics>();
        cosmetics.cosmeticParents.Add(new CosmeticParent { cosmeticType = SemiFunc.CosmeticType.HEADPOINT, parent = head });
        cosmetics.cosmeticParents.Add(new CosmeticParent { cosmeticType = SemiFunc.CosmeticType.HORN_L, parent = head, baseMeshes = { top, bottom } });
        cosmetics.cosmeticParents.Add(new CosmeticParent { cosmeticType = SemiFunc.CosmeticType.HAT, parent = hatParent });
        cosmetics.cosmeticEquipped.Add(hat);
        hat.cosmeticParent = cosmetics.cosmeticParents[2];

        var visuals = root.AddComponent<PlayerAvatarVisuals>();
        visuals.isMenuAvatar = menu;
        visuals.playerEyes = eyes;
        visuals.playerCosmetics = cosmetics;
        visuals.headUpTransform = head;
        if (!menu)
        {
            var view = root.AddComponent<PhotonView>();
            view.Owner = new Player(actor);
            view.IsMine = actor == PhotonNetwork.LocalPlayer.ActorNumber;
            visuals.playerAvatar = root.AddComponent<PlayerAvatar>();
            visuals.playerAvatar.photonView = view;
        }
        return visuals;
    }

    // The texture that the robot's mask shows, standing in for the renderer; null when none.
    public static Texture2D Shown(PlayerAvatarVisuals robot) => robot.GetComponentsInChildren<MeshRenderer>()
        .Where(r => r.enabled && !r.forceRenderingOff && r.name.StartsWith("Webcam") && r.sharedMaterial != null)
        .Select(r => r.sharedMaterial.mainTexture as Texture2D).FirstOrDefault(t => t);
}
