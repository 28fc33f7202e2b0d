/*
 * Stand-in for the game's own classes that the plug-in reads: the robot's visuals, avatar, eyes
 * and cosmetics, and SemiFunc. Plain fields that the host fills, as the game would.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public enum CosmeticType
    {
        HAT, TOP_HAT, PORKPIE, HEADPOINT, BEANIE, BEANIEPOM, HORN_L, HORN_R, HORN_OUTER_L, HORN_OUTER_R,
        PONYTAIL, NECKTIE,
    }

    // Set by the host when the game runs as a multiplayer game.
    public static bool Multiplayer;
    public static bool IsMultiplayer() => Multiplayer;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public bool isMenuAvatar;
    public PlayerAvatar playerAvatar;
    public PlayerEyes playerEyes;
    public PlayerCosmetics playerCosmetics;
    public Transform headUpTransform;
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
}

public class PlayerEyes : MonoBehaviour
{
    public Transform eyeLeft;
    public Transform eyeRight;
}

public class PlayerCosmetics : MonoBehaviour
{
    public List<Cosmetic> cosmeticEquipped = new List<Cosmetic>();
    public List<CosmeticParent> cosmeticParents = new List<CosmeticParent>();
}

// A place on the robot where cosmetics of one type sit, with the robot's own meshes there.
public class CosmeticParent
{
    public SemiFunc.CosmeticType cosmeticType;
    public Transform parent;
    public List<Transform> baseMeshes = new List<Transform>();
}

public class CosmeticAsset : Object
{
    // The cosmetic replaces the base meshes of its place.
    public bool meshSwitch;
}

public class Cosmetic : MonoBehaviour
{
    public SemiFunc.CosmeticType type;
    public List<Transform> meshParents = new List<Transform>();
    public CosmeticAsset cosmeticTypeAsset;
    public CosmeticParent cosmeticParent;
}
