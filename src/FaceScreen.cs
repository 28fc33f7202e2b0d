/*
 * Puts the webcam feed of each avatar's owner onto that robot's face. Each LateUpdate works out
 * which player owns the avatar and fetches that player's feed from WebcamManager. When a feed is
 * live, it builds the face frame from the eye positions, at most once every half second, and then
 * follows the feed's placement mode: a flat quad in front of the eyes (0), stretched head parts
 * wrapped by a curved screen (1), or stretched head parts with copies of the head meshes showing
 * the feed (2). All three share one material whose texture is the feed. Face hiding is keyed on
 * the equipped cosmetics and is rebuilt only when they or the mode change. OnDisable and OnDestroy
 * undo the hiding, stretching and hat lifting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WebcamMasks;

/// <summary>
/// One instance per avatar; Init must run first, since LateUpdate does nothing while visuals is
/// unset.
/// </summary>
internal class FaceScreen : MonoBehaviour
{
    /// <summary>
    /// Shared by every screen; CreateQuad looks it up once from a list of fallback shader names.
    /// </summary>
    private static Shader shader;
    /// <summary>
    /// Unit quad shared by every screen and never destroyed here; each screen only scales its own
    /// transform.
    /// </summary>
    private static Mesh quadMesh;

    private PlayerAvatarVisuals visuals;
    /// <summary>
    /// Transform the quad is parented to; center, normal, up and right are expressed in its local
    /// space.
    /// </summary>
    private Transform anchor;
    /// <summary>
    /// Eye renderer whose layer the screen copies and whose visibility gates the flat screen.
    /// </summary>
    private Renderer layerSource;
    private GameObject quad;
    private MeshRenderer quadRenderer;
    private Material material;
    private bool geometryReady;

    /// <summary>
    /// Face frame in anchor space, set by TrySetupGeometry. normal and up are snapped to an axis
    /// when nearly axis-aligned.
    /// </summary>
    private Vector3 center, normal, up, right;
    /// <summary>
    /// 2.2 times the eye distance in anchor space; size, offsets, depth and clearance are all
    /// multiples of it.
    /// </summary>
    private float baseSize;
    /// <summary>
    /// Unscaled time before which geometry setup is not retried.
    /// </summary>
    private float nextTry;

    private bool faceHidden;
    /// <summary>
    /// EquippedKey value at the last hide; a different key forces SetFaceHidden to rebuild.
    /// </summary>
    private int hiddenKey;
    /// <summary>
    /// Copy of the feed mode (0, 1 or 2); it picks the kept-cosmetic list and feeds into
    /// EquippedKey.
    /// </summary>
    private int hideStyle;
    /// <summary>
    /// Rewritten by every ResolveOwner call, including the one in Describe.
    /// </summary>
    internal bool IsLocalOwner { get; private set; }
    internal bool IsMenuAvatar { get; private set; }

    /// <summary>
    /// Renderers this screen forced off, so RestoreFace turns back on only what it turned off.
    /// </summary>
    private readonly List<Renderer> hidden = new List<Renderer>();
    /// <summary>
    /// Base mesh objects turned on because a mesh-switching cosmetic had hidden them, paired with
    /// that cosmetic.
    /// </summary>
    private readonly List<KeyValuePair<GameObject, Cosmetic>> reactivated = new List<KeyValuePair<GameObject, Cosmetic>>();
    /// <summary>
    /// True while there is no feed or the feed asks for cosmetics to be hidden; picks HeadTypes in
    /// SetFaceHidden.
    /// </summary>
    private bool hideCosmetics = true;

    // Mesh-texture overlays: copies of the cosmetic meshes wearing the feed.
    private sealed class Overlay
    {
        public MeshRenderer Source;
        public GameObject Go;
        public Mesh Mesh;
        /// <summary>
        /// Vertex positions and normals of the source mesh in its own local space; UpdateOverlayUVs
        /// projects these, not the pushed-out copy.
        /// </summary>
        public Vector3[] Pos;
        public Vector3[] Nrm;
    }

    // Stretch-head mode: part transforms plus their rest values, so the screen can
    // fully undo itself on any avatar (own, other, menu).
    private sealed class StretchPart
    {
        public Transform T;
        public Vector3 OrigScale;
        public Vector3 OrigPos;
        /// <summary>
        /// Index (0 = x, 1 = y, 2 = z) of the local axis that gets scaled. Entries in lifted only
        /// use T and OrigPos.
        /// </summary>
        public int Axis;
        /// <summary>
        /// Origin of the part, and the lowest corner of its mesh bounds, measured along hU in
        /// screenParent space at rest.
        /// </summary>
        public float PivotUp;
        public float MinUp;
    }

    private readonly List<Overlay> overlays = new List<Overlay>();
    private readonly List<StretchPart> parts = new List<StretchPart>();

    /// <summary>
    /// texActive: overlays are currently shown. texFailed: a build produced no overlays, so
    /// UpdateHeadTexture stops trying to build them.
    /// </summary>
    private bool texActive;
    private bool texFailed;
    /// <summary>
    /// Rounded placement of the last UV projection; null forces the next UpdateOverlayUVs to
    /// recompute.
    /// </summary>
    private string texKey;

    // Stretch currently applied to the head parts.
    private float lastStretch = 1f;

    // Starting the screen head is delayed so quickly cycling through the modes
    // doesn't start it on every press.
    private float headWantSince = -1f;

    /// <summary>
    /// Cosmetic types hidden in every mode when HideCosmetics is on.
    /// </summary>
    private static readonly SemiFunc.CosmeticType[] HeadTypes =
    {
        SemiFunc.CosmeticType.HAT, SemiFunc.CosmeticType.TOP_HAT, SemiFunc.CosmeticType.PORKPIE,
        SemiFunc.CosmeticType.HEADPOINT, SemiFunc.CosmeticType.BEANIE, SemiFunc.CosmeticType.BEANIEPOM,
        SemiFunc.CosmeticType.HORN_L, SemiFunc.CosmeticType.HORN_R, SemiFunc.CosmeticType.HORN_OUTER_L,
        SemiFunc.CosmeticType.HORN_OUTER_R, SemiFunc.CosmeticType.PONYTAIL, SemiFunc.CosmeticType.NECKTIE,
    };

    /// <summary>
    /// Hidden in flat mode when cosmetics are kept.
    /// </summary>
    private static readonly SemiFunc.CosmeticType[] KeepFlatTypes =
    {
        SemiFunc.CosmeticType.PONYTAIL, SemiFunc.CosmeticType.NECKTIE,
    };

    /// <summary>
    /// Hidden in modes 1 and 2 when cosmetics are kept. It adds the HORN_L/HORN_R types, whose base
    /// meshes those modes stretch or copy.
    /// </summary>
    private static readonly SemiFunc.CosmeticType[] KeepHeadTypes =
    {
        SemiFunc.CosmeticType.HORN_L, SemiFunc.CosmeticType.HORN_R,
        SemiFunc.CosmeticType.PONYTAIL, SemiFunc.CosmeticType.NECKTIE,
    };

    // Clearance only needs to react to cosmetics that can be near the screen.
    private static readonly SemiFunc.CosmeticType[] ClearanceTypes =
    {
        SemiFunc.CosmeticType.HORN_L, SemiFunc.CosmeticType.HORN_OUTER_L,
        SemiFunc.CosmeticType.HAT, SemiFunc.CosmeticType.TOP_HAT, SemiFunc.CosmeticType.PORKPIE,
        SemiFunc.CosmeticType.HEADPOINT,
        SemiFunc.CosmeticType.PONYTAIL, SemiFunc.CosmeticType.NECKTIE,
    };

    internal void Init(PlayerAvatarVisuals v)
    {
        // IsMenuAvatar is fixed here; ResolveOwner relies on it to treat menu robots as local.
        visuals = v;
        IsMenuAvatar = v.isMenuAvatar;
        WebcamManager.Screens.Add(this);
    }

    /// <summary>
    /// Folds the instance IDs of the equipped cosmetics, the hide flag and the mode into one int,
    /// with empty slots counting as 0. With no cosmetics component, hide on and mode 0, the result
    /// is (17*31+1)*31+0 = 16368. Overflow wraps silently, which is harmless for a change key.
    /// </summary>
    private int EquippedKey()
    {
        var h = 17;
        var pc = visuals ? visuals.playerCosmetics : null;
        if (pc)
        {
            foreach (var c in pc.cosmeticEquipped)
                h = h * 31 + (c ? c.GetInstanceID() : 0);
        }
        return (h * 31 + (hideCosmetics ? 1 : 0)) * 31 + hideStyle;
    }

    /// <summary>
    /// Undoes one SetFaceHidden pass. Reactivated base meshes are switched off again only while
    /// their cosmetic still exists.
    /// </summary>
    private void RestoreFace()
    {
        foreach (var r in hidden)
            if (r) r.forceRenderingOff = false;
        hidden.Clear();
        foreach (var pair in reactivated)
            if (pair.Key && pair.Value)
                pair.Key.SetActive(false);
        reactivated.Clear();
    }

    /// <summary>
    /// Idempotent. Unhiding does nothing unless hidden. Hiding does nothing when the equipped key
    /// matches the last pass. Otherwise the previous pass is fully restored before a new one is
    /// built, so no renderer is left hidden from an older cosmetic set.
    /// </summary>
    private void SetFaceHidden(bool hide)
    {
        if (!hide)
        {
            if (!faceHidden) return;
            RestoreFace();
            faceHidden = false;
            return;
        }

        var key = EquippedKey();
        if (faceHidden && key == hiddenKey) return;
        RestoreFace();
        hiddenKey = key;

        // Eyes belong to the face model, not cosmetics: hide them explicitly.
        var eyes = visuals.playerEyes;
        if (eyes)
        {
            if (eyes.eyeLeft) hidden.AddRange(eyes.eyeLeft.GetComponentsInChildren<Renderer>(true));
            if (eyes.eyeRight) hidden.AddRange(eyes.eyeRight.GetComponentsInChildren<Renderer>(true));
        }

        // Example: hide flag off and mode 2 gives KeepHeadTypes, so horns, ponytail and necktie
        // are hidden while hats stay visible.
        var types = hideCosmetics ? HeadTypes : hideStyle >= 1 ? KeepHeadTypes : KeepFlatTypes;
        var pc = visuals.playerCosmetics;
        if (pc)
        {
            foreach (var c in pc.cosmeticEquipped)
            {
                if (!c || Array.IndexOf(types, c.type) < 0)
                    continue;

                foreach (var mp in c.meshParents)
                    if (mp) hidden.AddRange(mp.GetComponentsInChildren<Renderer>(true));

                // Bodyless hats swap the body mesh: bring back the base meshes it hid.
                if (c.cosmeticTypeAsset && c.cosmeticTypeAsset.meshSwitch && c.cosmeticParent != null)
                {
                    // Only base meshes that are currently inactive are turned on and recorded, so
                    // RestoreFace never switches off something that was already on.
                    foreach (var bm in c.cosmeticParent.baseMeshes)
                    {
                        if (!bm || bm.gameObject.activeSelf) continue;
                        bm.gameObject.SetActive(true);
                        reactivated.Add(new KeyValuePair<GameObject, Cosmetic>(bm.gameObject, c));
                    }
                }
            }
        }

        // Drops destroyed renderers and the quad's own renderer, so the screen never hides itself.
        hidden.RemoveAll(r => !r || r == quadRenderer);
        foreach (var r in hidden) r.forceRenderingOff = true;
        faceHidden = true;
    }

    private void OnDisable()
    {
        // Resets texActive so that, after re-enabling, UpdateHeadTexture shows the overlays again
        // and recomputes their UVs.
        SetOverlaysVisible(false);
        texActive = false;
        SetFaceHidden(false);
        if (headActive) StopHeadMode();
    }

    private void OnDestroy()
    {
        // Restores hiding and stretch before destroying anything, while the cosmetic transforms
        // can still be reached.
        SetFaceHidden(false);
        if (headActive) StopHeadMode();
        WebcamManager.Screens.Remove(this);
        if (quad) Destroy(quad);
        if (headScreen) Destroy(headScreen);
        foreach (var o in overlays)
        {
            if (o.Go) Destroy(o.Go);
            if (o.Mesh) Destroy(o.Mesh);
        }
        if (headMesh) Destroy(headMesh);
        if (material) Destroy(material);
    }

    /// <summary>
    /// Returns -1 for the local player's feed (menu robot, single player, no photon view, or own
    /// view), the owner's actor number for a remote avatar, and int.MinValue when no feed applies.
    /// </summary>
    private int ResolveOwner()
    {
        IsLocalOwner = false;
        if (!visuals) return int.MinValue;
        if (IsMenuAvatar)
        {
            IsLocalOwner = true;
            return -1;
        }
        var pa = visuals.playerAvatar;
        if (!pa) return int.MinValue;
        if (!SemiFunc.IsMultiplayer() || !pa.photonView || pa.photonView.IsMine)
        {
            IsLocalOwner = true;
            return -1;
        }
        var owner = pa.photonView.Owner;
        return owner != null ? owner.ActorNumber : int.MinValue;
    }

    private void LateUpdate()
    {
        if (!visuals) return;

        // Runs in LateUpdate so placement and stretch are applied after the avatar's own animation
        // for the frame.
        var actor = ResolveOwner();
        var wm = WebcamManager.Instance;
        var feed = wm && actor != int.MinValue ? wm.GetFeed(actor) : null;
        var want = feed != null && feed.Display && feed.Fresh;

        // Setup only starts once a feed is live, and failed attempts retry every 0.5 s of unscaled
        // time.
        if (want && !geometryReady && Time.unscaledTime >= nextTry)
        {
            nextTry = Time.unscaledTime + 0.5f;
            TrySetupGeometry();
        }

        // Until a quad exists, no mode can run, and any leftover hiding is undone.
        if (!quad)
        {
            SetFaceHidden(false);
            return;
        }

        // The screen is only shown while the eye it takes its layer from is rendered
        // and the anchor is active.
        bool layerOk = !layerSource || (layerSource.enabled && layerSource.gameObject.activeInHierarchy);
        // Turns every mode off when the eye renderer is hidden or the anchor is inactive, for
        // example when the head itself is not shown.
        want &= layerOk && anchor && anchor.gameObject.activeInHierarchy;

        // 0 flat screen, 1 screen head, 2 own-mesh texture.
        var feedMode = want ? feed.Placement.Mode : 0;
        // Modes 1 and 2 both stretch the head parts. Only mode 1 shows the curved screen; mode 2
        // adds the mesh overlays.
        var screen = want && feedMode >= 1;

        quadRenderer.enabled = want && !screen;
        // With no feed, hideCosmetics is set and want is false, so SetFaceHidden restores the
        // face.
        hideCosmetics = !want || feed.Placement.HideCosmetics;
        hideStyle = feedMode;
        SetFaceHidden(want);
        UpdateHeadMode(screen, feed, feedMode == 1);
        UpdateHeadTexture(want && feedMode == 2, feed);
        // Everything below is the flat quad only.
        if (!want || screen) return;

        if (material.mainTexture != feed.Display)
            material.mainTexture = feed.Display;

        var displayLayer = DisplayLayer(layerSource ? layerSource.gameObject.layer : quad.layer);
        if (quad.layer != displayLayer) quad.layer = displayLayer;

        // The clearance scan walks the cosmetic meshes, so it runs once per second.
        if (Time.unscaledTime >= nextClearance)
        {
            nextClearance = Time.unscaledTime + 1f;
            clearanceTarget = ComputeClearance(feed.Placement);
        }
        // The quad eases toward the new clearance at half a baseSize per second. With baseSize 0.2
        // it moves 0.1 units per second.
        clearance = Mathf.MoveTowards(clearance, clearanceTarget, baseSize * 0.5f * Time.unscaledDeltaTime);

        ApplyPlacement(feed.Placement);
    }

    private void SetOverlaysVisible(bool on)
    {
        foreach (var o in overlays)
            if (o.Go) o.Go.SetActive(on);
    }

    /// <summary>
    /// Overlays are built on first use and then only shown, hidden and re-projected. The projection
    /// is recomputed only when the placement key changes.
    /// </summary>
    private void UpdateHeadTexture(bool on, Feed feed)
    {
        if (!on)
        {
            if (texActive)
            {
                SetOverlaysVisible(false);
                texActive = false;
            }
            return;
        }

        if (overlays.Count == 0 && !texFailed && !BuildOverlays())
        {
            texFailed = true;
            return;
        }
        // Covers the case where an earlier build failed and texFailed now blocks rebuilding.
        if (overlays.Count == 0) return;

        if (!texActive)
        {
            SetOverlaysVisible(true);
            texActive = true;
            texKey = null;
        }
        if (material.mainTexture != feed.Display)
            material.mainTexture = feed.Display;
        foreach (var o in overlays)
        {
            if (!o.Go || !o.Source) continue;
            var dl = DisplayLayer(o.Source.gameObject.layer);
            if (o.Go.layer != dl) o.Go.layer = dl;
        }

        UpdateOverlayUVs(feed.Placement);
    }

    // Copies of the HORN_L/HORN_R base meshes, pushed out along their normals and
    // wearing the feed material.
    private bool BuildOverlays()
    {
        var pc = visuals.playerCosmetics;
        if (!pc || pc.cosmeticParents == null || !geometryReady) return false;

        int count = 0;
        var heads = new[] { SemiFunc.CosmeticType.HORN_L, SemiFunc.CosmeticType.HORN_R };
        for (int t = 0; t < heads.Length; t++)
        {
            var type = heads[t];
            // Only the first cosmetic parent of each type is used.
            var cp = pc.cosmeticParents.Find(x => x.cosmeticType == type);
            if (cp == null || cp.baseMeshes == null) continue;
            foreach (var bm in cp.baseMeshes)
            {
                if (!bm) continue;
                foreach (var mr in bm.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var mf = mr.GetComponent<MeshFilter>();
                    if (!mf || !mf.sharedMesh) continue;
                    // Meshes that cannot be read, or that have no triangles, are skipped without
                    // failing the whole build.
                    if (!ReadMesh(mf.sharedMesh, out var pos, out var nrm, out var tris))
                        continue;

                    // Offset slightly along the normals so the overlay never z-fights
                    // with the original mesh it follows.
                    var size = mf.sharedMesh.bounds.size.magnitude * 0.006f;
                    var op = new Vector3[pos.Length];
                    for (int i = 0; i < op.Length; i++) op[i] = pos[i] + nrm[i] * size;

                    var m = new Mesh { name = "WebcamHeadTexture" };
                    // 16-bit indices reach only 65535 vertices, so larger copies switch to 32-bit
                    // indices before the triangles are set.
                    if (op.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    m.vertices = op;
                    m.normals = nrm;
                    m.uv = new Vector2[op.Length]; // filled by UpdateOverlayUVs
                    // Vertex alpha set by UpdateOverlayUVs fades the feed on surfaces facing away
                    // from the face.
                    m.colors = new Color[op.Length];
                    m.triangles = tris;
                    m.RecalculateBounds();

                    var go = new GameObject("WebcamHeadTexture");
                    // Parenting to the source renderer with an identity local transform keeps the
                    // copy exactly on the animated, stretched source.
                    go.transform.SetParent(mr.transform, false);
                    go.layer = mr.gameObject.layer;
                    go.AddComponent<MeshFilter>().sharedMesh = m;
                    var rend = go.AddComponent<MeshRenderer>();
                    rend.sharedMaterial = material;
                    rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    rend.receiveShadows = false;
                    rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    rend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    go.SetActive(false);

                    overlays.Add(new Overlay { Source = mr, Go = go, Mesh = m, Pos = pos, Nrm = nrm });
                    count++;
                }
            }
        }
        Plugin.Log.LogInfo($"Head texture: {count} head mesh(es) copied on {(IsLocalOwner ? "own" : "other")} robot.");
        return count > 0;
    }

    /// <summary>
    /// Projects the feed onto the overlays straight along the face normal, in anchor space. A
    /// vertex at the projection center gets UV (0.5, 0.5), and one projSize/2 along right gets u =
    /// 1. The key uses only size and offsets, because projection is done in the rest pose and
    /// stretch does not change the result.
    /// </summary>
    private void UpdateOverlayUVs(Placement p)
    {
        var key = $"{p.Size:0.000}|{p.OffsetX:0.000}|{p.OffsetY:0.000}";
        if (key == texKey) return;
        texKey = key;

        // Size is floored at 5% of baseSize, which also prevents division by zero below.
        var projSize = baseSize * Mathf.Max(0.05f, p.Size);
        var projCenter = center + right * (p.OffsetX * baseSize) + up * (p.OffsetY * baseSize);

        // Fit against the rest pose so the face position stays correct.
        bool stretched = headActive && lastStretch != 1f;
        // Source transforms move while stretched. Setting stretch 1 for the duration of the loop,
        // and reapplying lastStretch afterwards, gives rest-pose coordinates within one frame.
        if (stretched) ApplyStretch(1f); // restore rest pose so the anchor transform is exact

        foreach (var o in overlays)
        {
            if (!o.Go || !o.Source) continue;
            var m = anchor.worldToLocalMatrix * o.Source.transform.localToWorldMatrix;
            var uv = new Vector2[o.Pos.Length];
            var col = new Color[o.Pos.Length];
            for (int i = 0; i < uv.Length; i++)
            {
                var q = m.MultiplyPoint3x4(o.Pos[i]) - projCenter;
                float u = 0.5f + Vector3.Dot(q, right) / projSize;
                float v = 0.5f + Vector3.Dot(q, up) / projSize;
                // Fade out surfaces turning away from the face direction and hide
                // everything outside the projected feed.
                float a = Mathf.Clamp01((Vector3.Dot(m.MultiplyVector(o.Nrm[i]).normalized, normal) - 0.1f) / 0.35f);
                // Beyond a 2% margin outside the feed, alpha is 0. Clamped UVs inside the margin
                // repeat the edge pixels.
                if (u < -0.02f || u > 1.02f || v < -0.02f || v > 1.02f) a = 0;
                uv[i] = new Vector2(Mathf.Clamp01(u), Mathf.Clamp01(v));
                col[i] = new Color(1f, 1f, 1f, a);
            }
            o.Mesh.uv = uv;
            o.Mesh.colors = col;
        }

        if (stretched) ApplyStretch(lastStretch);
    }

    // Meshes that are not readable are read back from their GPU buffers.
    private static bool ReadMesh(Mesh m, out Vector3[] pos, out Vector3[] nrm, out int[] tris)
    {
        pos = null; nrm = null; tris = null;
        try
        {
            if (m.isReadable)
            {
                pos = m.vertices;
                nrm = m.normals;
                tris = m.triangles; // merges submeshes
            }
            else
            {
                int n = m.vertexCount;
                pos = ReadAttribute(m, UnityEngine.Rendering.VertexAttribute.Position, n);
                nrm = m.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Normal)
                    ? ReadAttribute(m, UnityEngine.Rendering.VertexAttribute.Normal, n)
                    : null;
                using (var ib = m.GetIndexBuffer())
                {
                    var all = new int[ib.count];
                    // 16-bit index data is read as ushort and widened into the int array.
                    if (m.indexFormat == UnityEngine.Rendering.IndexFormat.UInt16)
                    {
                        var s = new ushort[ib.count];
                        ib.GetData(s);
                        for (int i = 0; i < s.Length; i++) all[i] = s[i];
                    }
                    else ib.GetData(all);
                    var list = new List<int>();
                    // Only triangle-topology submeshes are kept. baseVertex is added so the
                    // indices point into the full vertex array.
                    for (int s = 0; s < m.subMeshCount; s++)
                    {
                        var sub = m.GetSubMesh(s);
                        if (sub.topology != MeshTopology.Triangles) continue;
                        for (int i = 0; i < sub.indexCount; i++)
                            list.Add(all[sub.indexStart + i] + sub.baseVertex);
                    }
                    tris = list.ToArray();
                }
            }
            if (pos == null || tris == null || pos.Length == 0 || tris.Length == 0)
                return false;
            // Missing normals, or a normal count that does not match the positions, are rebuilt
            // from the triangles.
            if (nrm == null || nrm.Length != pos.Length)
                nrm = ComputeNormals(pos, tris);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Head texture: could not read mesh '{m.name}': {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads a float3 attribute straight from the raw vertex stream. Vertex i starts at
    /// i*stride+offset, and x, y and z are 4 bytes apart. With stride 32 and offset 12, vertex 2 is
    /// read from bytes 76 to 87. Any other format throws, which ReadMesh turns into a skip.
    /// </summary>
    private static Vector3[] ReadAttribute(Mesh m, UnityEngine.Rendering.VertexAttribute attr, int n)
    {
        if (m.GetVertexAttributeFormat(attr) != UnityEngine.Rendering.VertexAttributeFormat.Float32 ||
            m.GetVertexAttributeDimension(attr) < 3)
            throw new Exception($"{attr} is not float3");
        int stream = m.GetVertexAttributeStream(attr);
        int offset = m.GetVertexAttributeOffset(attr);
        int stride = m.GetVertexBufferStride(stream);
        var raw = new byte[n * stride];
        using (var vb = m.GetVertexBuffer(stream)) vb.GetData(raw);
        var res = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            int o = i * stride + offset;
            res[i] = new Vector3(BitConverter.ToSingle(raw, o), BitConverter.ToSingle(raw, o + 4), BitConverter.ToSingle(raw, o + 8));
        }
        return res;
    }

    /// <summary>
    /// Area-weighted smooth normals. The cross product of each triangle, whose length is twice its
    /// area, is added to its three vertices and then normalized. Vertices that belong to no
    /// triangle stay zero, and an incomplete trailing triple is ignored.
    /// </summary>
    private static Vector3[] ComputeNormals(Vector3[] pos, int[] tris)
    {
        var n = new Vector3[pos.Length];
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            var c = Vector3.Cross(pos[tris[i + 1]] - pos[tris[i]], pos[tris[i + 2]] - pos[tris[i]]);
            n[tris[i]] += c; n[tris[i + 1]] += c; n[tris[i + 2]] += c;
        }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        return n;
    }

    // "Screen head": the head parts are stretched along the head axis while a
    // curved screen wraps around the front of the head.
    private bool headActive;
    private Transform screenParent;
    /// <summary>
    /// Face frame in screenParent space. hAxisC is a point on the head's vertical axis with its hU
    /// component removed.
    /// </summary>
    private Vector3 hN, hU, hR, hAxisC;
    /// <summary>
    /// hMinUp and hMaxUp are the rest-pose extent of all part bounds along hU. hRadius is the mean
    /// of half the depth and half the width.
    /// </summary>
    private float hMinUp, hMaxUp, hRadius;
    private GameObject headScreen;
    private MeshRenderer headRenderer;
    private Mesh headMesh;
    /// <summary>
    /// Rounded screen-mesh parameters of the last build; null forces BuildHeadMesh to rebuild.
    /// </summary>
    private string headMeshKey;

    // Hat parents outside the stretched parts, lifted to stay on top of the
    // stretched head.
    private readonly List<StretchPart> lifted = new List<StretchPart>();
    private readonly HashSet<Renderer> headRendererSet = new HashSet<Renderer>();

    private static readonly Vector3[] cornerBuf = new Vector3[8];

    /// <summary>
    /// Shared by all screens and kept for the life of the process. unreadable marks meshes whose
    /// cached vertices are only their eight bounds corners.
    /// </summary>
    private static readonly Dictionary<Mesh, Vector3[]> vertCache = new Dictionary<Mesh, Vector3[]>();
    private static readonly HashSet<Mesh> unreadable = new HashSet<Mesh>();

    /// <summary>
    /// Extra forward push of the flat quad, in anchor units, moved toward clearanceTarget each
    /// frame.
    /// </summary>
    private float clearance;
    private float clearanceTarget;
    private float nextClearance;
    private bool loggedClearance;

    /// <summary>
    /// on means mode 1 or 2; screen means the curved mesh is also shown. Leaving the mode restores
    /// the rest pose and resets the debounce timer.
    /// </summary>
    private void UpdateHeadMode(bool on, Feed feed, bool screen)
    {
        if (!on)
        {
            if (headActive) StopHeadMode();
            headWantSince = -1f;
            return;
        }

        var p = feed.Placement;
        // Stretch is limited to 1 to 2.5 times the rest height.
        float stretch = Mathf.Clamp(p.Stretch, 1f, 2.5f);

        if (!headActive)
        {
            // Debounced, so cycling through the modes doesn't start the screen head
            // on every press.
            if (headWantSince < 0f) headWantSince = Time.unscaledTime;
            // The mode must be wanted for a full second of unscaled time before StartHeadMode
            // runs.
            if (Time.unscaledTime - headWantSince < 1f) return;
            if (!StartHeadMode()) return;
        }
        else if (Mathf.Abs(stretch - lastStretch) > 0.001f)
        {
            // Pivots and bounds are measured from the current pose. A new stretch is therefore
            // applied by restoring the rest pose and measuring again.
            StopHeadMode();
            if (!StartHeadMode()) return;
        }
        lastStretch = stretch;
        ApplyStretch(stretch);

        if (!screen)
        {
            // Mode 2: the parts stay stretched and the overlays carry the feed.
            if (headRenderer) headRenderer.enabled = false; // texture overlays only
            return;
        }

        BuildHeadMesh(p, stretch);

        if (headRenderer)
        {
            headRenderer.enabled = true;
            if (material.mainTexture != feed.Display)
                material.mainTexture = feed.Display;
            var dl = DisplayLayer(layerSource ? layerSource.gameObject.layer : headScreen.layer);
            if (headScreen.layer != dl) headScreen.layer = dl;
        }
    }

    /// <summary>
    /// Measures the rest-pose head from the active HORN_L base meshes. Fails, leaving headActive
    /// false, when there are no parts, no unstretched parent, or the bounds have no height.
    /// </summary>
    private bool StartHeadMode()
    {
        var pc = visuals.playerCosmetics;
        if (!pc || pc.cosmeticParents == null || !geometryReady) return false;
        var head = pc.cosmeticParents.Find(x => x.cosmeticType == SemiFunc.CosmeticType.HORN_L);
        if (head == null || head.baseMeshes == null) return false;

        parts.Clear();
        foreach (var bm in head.baseMeshes)
            if (bm && bm.gameObject.activeInHierarchy)
                parts.Add(new StretchPart { T = bm, OrigScale = bm.localScale, OrigPos = bm.localPosition });
        if (parts.Count == 0) return false;
        CollectLifted();

        // The screen hangs from the nearest ancestor of the anchor that is not stretched.
        screenParent = anchor;
        bool moved = true;
        while (moved && screenParent)
        {
            moved = false;
            foreach (var part in parts)
            {
                if (screenParent == part.T || screenParent.IsChildOf(part.T))
                {
                    screenParent = part.T.parent;
                    moved = true;
                    break;
                }
            }
        }
        if (!screenParent) return false;

        hN = screenParent.InverseTransformDirection(anchor.TransformDirection(normal)).normalized;
        hU = screenParent.InverseTransformDirection(anchor.TransformDirection(up)).normalized;
        hR = screenParent.InverseTransformDirection(anchor.TransformDirection(right)).normalized;
        var worldUp = anchor.TransformDirection(up).normalized;

        bool any = false;
        var sum = Vector3.zero;
        int count = 0;
        float minN = float.MaxValue, maxN = float.MinValue, minR = float.MaxValue, maxR = float.MinValue;
        hMinUp = float.MaxValue;
        hMaxUp = float.MinValue;
        foreach (var part in parts)
        {
            part.MinUp = float.MaxValue;
            part.PivotUp = Vector3.Dot(screenParent.InverseTransformPoint(part.T.position), hU);

            // Stretch along the local axis closest to the head's up direction.
            var localUp = Quaternion.Inverse(part.T.rotation) * worldUp;
            part.Axis = 0;
            for (int i = 1; i < 3; i++)
                if (Mathf.Abs(localUp[i]) > Mathf.Abs(localUp[part.Axis])) part.Axis = i;

            foreach (var mf in part.T.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh || mf.gameObject == quad) continue;
                var b = mf.sharedMesh.bounds;
                var m = screenParent.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign of the x, y and z extent, so i = 0 to 7
                    // covers all eight corners of the local bounds.
                    var corner = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    float u = Vector3.Dot(corner, hU);
                    hMinUp = Mathf.Min(hMinUp, u);
                    hMaxUp = Mathf.Max(hMaxUp, u);
                    part.MinUp = Mathf.Min(part.MinUp, u);
                    float fn = Vector3.Dot(corner, hN);
                    float fr = Vector3.Dot(corner, hR);
                    minN = Mathf.Min(minN, fn);
                    maxN = Mathf.Max(maxN, fn);
                    minR = Mathf.Min(minR, fr);
                    maxR = Mathf.Max(maxR, fr);
                    sum += corner;
                    count++;
                    any = true;
                }
            }
        }
        if (!any || hMaxUp - hMinUp < 0.0001f) return false;

        var mid = sum / count;
        hAxisC = mid - hU * Vector3.Dot(mid, hU);
        // Example: a depth of 0.4 along hN and a width of 0.3 along hR give a radius of 0.25 × 0.7
        // = 0.175.
        hRadius = 0.25f * (maxN - minN + (maxR - minR));

        // Created once per screen and reused on later starts; it is only re-parented and reset.
        if (!headScreen)
        {
            headScreen = new GameObject("WebcamHeadScreen");
            headMesh = new Mesh { name = "WebcamHeadScreen" };
            headScreen.AddComponent<MeshFilter>().sharedMesh = headMesh;
            headRenderer = headScreen.AddComponent<MeshRenderer>();
            headRenderer.sharedMaterial = material;
            headRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            headRenderer.receiveShadows = false;
            headRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            headRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }
        headScreen.transform.SetParent(screenParent, false);
        headScreen.transform.localPosition = Vector3.zero;
        headScreen.transform.localRotation = Quaternion.identity;
        headScreen.transform.localScale = Vector3.one;
        headMeshKey = null;
        headActive = true;
        Plugin.Log.LogInfo($"Screen head on {(IsLocalOwner ? "own" : "other")} robot: {parts.Count} part(s), radius {hRadius:0.000}, height {hMaxUp - hMinUp:0.000}");
        return true;
    }

    // ---- Part stretching ---------------------------------------------------

    // Collects the hat parents that are not inside a stretched part, so they can be
    // lifted by the height the stretch adds.
    private void CollectLifted()
    {
        lifted.Clear();
        var pc = visuals.playerCosmetics;
        if (!pc || pc.cosmeticParents == null) return;
        foreach (var cp in pc.cosmeticParents)
        {
            if (cp == null || cp.cosmeticType != SemiFunc.CosmeticType.HAT || !cp.parent)
                continue;
            bool inHead = false;
            foreach (var part in parts)
                if (part.T && (cp.parent == part.T || cp.parent.IsChildOf(part.T))) { inHead = true; break; }
            if (!inHead) lifted.Add(new StretchPart { T = cp.parent, OrigPos = cp.parent.localPosition });
        }
    }

    /// <summary>
    /// Scales each part along its chosen axis by s and keeps its lowest point fixed. Hats outside
    /// the parts are lifted by the height the stretch adds. With s = 1 every offset is zero, which
    /// exactly restores the recorded rest values.
    /// </summary>
    private void ApplyStretch(float s)
    {
        // Added height: a rest height of 0.3 at s = 1.5 gives 0.15.
        float dUp = (hMaxUp - hMinUp) * (s - 1f);
        foreach (var lp in lifted)
        {
            if (!lp.T) continue;
            // The offset is built in screenParent space, taken to world space, then brought into
            // each hat parent's local space.
            var offset = screenParent.TransformVector(hU * dUp);
            lp.T.localPosition = lp.OrigPos + (lp.T.parent ? lp.T.parent.InverseTransformVector(offset) : offset);
        }

        foreach (var p in parts)
        {
            if (!p.T) continue;
            var sc = p.OrigScale;
            sc[p.Axis] *= s;
            p.T.localScale = sc;

            // Anchor-point stretch: the part's own bottom edge stays put, only its top
            // end moves.
            float newPivot = p.PivotUp + (p.MinUp - p.PivotUp) * s;
            var offset = screenParent.TransformVector(hU * (p.MinUp - newPivot));
            p.T.localPosition = p.OrigPos + (p.T.parent ? p.T.parent.InverseTransformVector(offset) : offset);
        }
    }

    private void StopHeadMode()
    {
        foreach (var p in parts)
        {
            if (!p.T) continue;
            p.T.localScale = p.OrigScale;
            p.T.localPosition = p.OrigPos;
        }
        parts.Clear();
        foreach (var lp in lifted)
            if (lp.T) lp.T.localPosition = lp.OrigPos;
        lifted.Clear();
        if (headRenderer) headRenderer.enabled = false;
        headActive = false;
    }

    /// <summary>
    /// Builds a vertical band on a cylinder around hAxisC, in screenParent space. Its height is 90%
    /// of the stretched head height times Size, and its arc length matches that height.
    /// </summary>
    private void BuildHeadMesh(Placement p, float s)
    {
        float restHeight = hMaxUp - hMinUp;
        float top = hMinUp + restHeight * s;
        // Radius is 4% beyond the head radius, plus Depth in units of the rest height.
        float headR = hRadius * 1.04f + p.Depth * restHeight;
        float hh = (top - hMinUp) * 0.9f * Mathf.Max(0.1f, p.Size);
        float hc = (hMinUp + top) * 0.5f + p.OffsetY * restHeight * 0.5f;

        // The arc spans the screen height around the head, capped at 2.6 radians;
        // the UVs follow the arc so the feed keeps its proportions.
        float arc = Mathf.Min(hh / Mathf.Max(0.0001f, headR), 2.6f);
        // vCov is 1 while the arc is not capped. Once capped, the UVs use only the middle part of
        // the feed's width, so the image is not squeezed. With headR 0.2 and hh 0.6, the arc is
        // capped at 2.6 and vCov is 0.867, so u runs from about 0.067 to 0.933.
        float vCov = arc * headR / hh;
        // OffsetX turns the band around the head at 0.8 radians per unit instead of sliding it.
        float cMag = p.OffsetX * 0.8f;

        var key = $"{headR:0.0000}|{hh:0.0000}|{hc:0.0000}|{cMag:0.000}";
        if (key == headMeshKey) return;
        headMeshKey = key;

        // 25 columns of a bottom and a top vertex (indices 2i and 2i+1) and two triangles per
        // slice: 50 vertices and 48 triangles.
        const int Slices = 24;
        var verts = new Vector3[(Slices + 1) * 2];
        var uvs = new Vector2[verts.Length];
        var tris = new int[Slices * 2 * 3];
        for (int i = 0; i <= Slices; i++)
        {
            float f = (float)i / Slices;
            float a = -arc / 2f + arc * f + cMag;
            // Angle 0 points straight out of the face along hN. u grows toward hR, matching how u
            // grows along right on the quad.
            var dir = hN * Mathf.Cos(a) + hR * Mathf.Sin(a);
            var o = hAxisC + dir * headR;
            verts[i * 2] = o + hU * (hc - hh / 2f);
            verts[i * 2 + 1] = o + hU * (hc + hh / 2f);
            float u = 0.5f + (f - 0.5f) * vCov;
            uvs[i * 2] = new Vector2(u, 0f);
            uvs[i * 2 + 1] = new Vector2(u, 1f);
        }
        for (int i = 0; i < Slices; i++)
        {
            int t = i * 6, b = i * 2;
            tris[t] = b; tris[t + 1] = b + 1; tris[t + 2] = b + 2;
            tris[t + 3] = b + 1; tris[t + 4] = b + 3; tris[t + 5] = b + 2;
        }

        // Clearing first lets the new vertex array be assigned without the old triangles referring
        // to missing vertices.
        headMesh.Clear();
        headMesh.vertices = verts;
        headMesh.uv = uvs;
        headMesh.triangles = tris;
        headMesh.RecalculateNormals();
        headMesh.RecalculateBounds();
    }

    /// <summary>
    /// Returns cached vertices, even when the mesh changes later. Meshes that are unreadable, or
    /// whose vertices are empty or fail to read, get their eight bounds corners instead. Only the
    /// unreadable ones are recorded for the box test in ComputeClearance.
    /// </summary>
    private static Vector3[] GetVerts(Mesh m)
    {
        if (vertCache.TryGetValue(m, out var v)) return v;
        if (!m.isReadable) unreadable.Add(m);
        if (m.isReadable)
        {
            try { v = m.vertices; }
            catch { v = null; }
        }
        if (v == null || v.Length == 0)
        {
            // Unreadable mesh: use its bounds as a conservative vertex cloud.
            var b = m.bounds;
            v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        }
        vertCache[m] = v;
        return v;
    }

    /// <summary>
    /// Collects active renderers of cosmetic types that can reach the screen, from base meshes and
    /// equipped cosmetics, without duplicates. It returns the shared set, which the next call
    /// overwrites.
    /// </summary>
    private IEnumerable<Renderer> HeadRenderers()
    {
        headRendererSet.Clear();
        var pc = visuals.playerCosmetics;
        if (!pc) return headRendererSet;
        if (pc.cosmeticParents != null)
            foreach (var cp in pc.cosmeticParents)
            {
                if (cp == null || Array.IndexOf(ClearanceTypes, cp.cosmeticType) < 0 || cp.baseMeshes == null)
                    continue;
                foreach (var bm in cp.baseMeshes)
                {
                    if (!bm || !bm.gameObject.activeInHierarchy) continue;
                    foreach (var r in bm.GetComponentsInChildren<Renderer>(false))
                        headRendererSet.Add(r);
                }
            }
        foreach (var c in pc.cosmeticEquipped)
            if (c && Array.IndexOf(ClearanceTypes, c.type) >= 0)
                foreach (var mp in c.meshParents)
                    if (mp) foreach (var r in mp.GetComponentsInChildren<Renderer>(false)) headRendererSet.Add(r);
        return headRendererSet;
    }

    // Forward distance the screen needs to clear the head renderers inside its shape.
    private float ComputeClearance(Placement p)
    {
        // Half the quad size. With baseSize 0.2 and Size 1 this is 0.1, so an oval gets halfU 0.076
        // and halfV 0.0931.
        float projSize = baseSize * Mathf.Max(0.05f, p.Size) * 0.5f;
        float halfU, halfV;
        switch (p.Shape)
        {
            case 0: // oval
                halfU = 0.8f * projSize * 0.95f;
                halfV = 0.98f * projSize * 0.95f;
                break;
            case 1: // circle
                halfU = halfV = 0.98f * projSize * 0.95f;
                break;
            default: // rounded square / square
                halfU = halfV = projSize * 0.93f;
                break;
        }
        bool ellipse = p.Shape <= 1;

        var center = this.center + right * (p.OffsetX * baseSize) + up * (p.OffsetY * baseSize);
        // Forward position of the quad plane before clearance is added.
        float quadForward = Vector3.Dot(this.center, normal) + p.Depth * baseSize;
        float max = float.MinValue;

        foreach (var mr in HeadRenderers())
        {
            // Renderers forced off by face hiding, and disabled ones, never push the screen.
            if (!mr || mr == quadRenderer || mr.forceRenderingOff || !mr.enabled) continue;
            Mesh mesh = null;
            if (mr is MeshRenderer) { var mf = mr.GetComponent<MeshFilter>(); if (mf) mesh = mf.sharedMesh; }
            else if (mr is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
            if (!mesh) continue;
            var verts = GetVerts(mesh);
            var toQuad = anchor.worldToLocalMatrix * mr.transform.localToWorldMatrix;

            if (unreadable.Contains(mesh))
            {
                // Bounds fallback: if the box overlaps the screen, use its front.
                float minR = float.MaxValue, maxR = float.MinValue, minU = float.MaxValue, maxU = float.MinValue, maxF = float.MinValue;
                for (int i = 0; i < verts.Length; i++)
                {
                    var lp = toQuad.MultiplyPoint3x4(verts[i]);
                    var d0 = lp - center;
                    float du = Vector3.Dot(d0, right), dv = Vector3.Dot(d0, up);
                    minR = Mathf.Min(minR, du); maxR = Mathf.Max(maxR, du);
                    minU = Mathf.Min(minU, dv); maxU = Mathf.Max(maxU, dv);
                    maxF = Mathf.Max(maxF, Vector3.Dot(lp, normal));
                }
                if (maxR > -halfU && minR < halfU && maxU > -halfV && minU < halfV && maxF > max)
                    max = maxF;
            }
            else
            {
                for (int i = 0; i < verts.Length; i++)
                {
                    var lp = toQuad.MultiplyPoint3x4(verts[i]);
                    var d0 = lp - center;
                    float du = Vector3.Dot(d0, right) / halfU, dv = Vector3.Dot(d0, up) / halfV;
                    // Oval and circle (shapes 0 and 1) use the inscribed ellipse. Other shapes use
                    // the full rectangle.
                    bool inside = ellipse ? du * du + dv * dv < 1f : Mathf.Abs(du) < 1f && Mathf.Abs(dv) < 1f;
                    if (!inside) continue;
                    float f = Vector3.Dot(lp, normal);
                    if (f > max) max = f;
                }
            }
        }

        if (max == float.MinValue) return 0f;
        // Adds a 3% margin. Example: front 0.12, baseSize 0.2 and quadForward 0.1 give 0.12 +
        // 0.006 - 0.1 = 0.026.
        float c = Mathf.Clamp(max + baseSize * 0.03f - quadForward, 0f, baseSize * 0.8f);
        if (!loggedClearance)
        {
            loggedClearance = true;
            Plugin.Log.LogInfo($"Face screen clearance {(IsMenuAvatar ? "menu" : IsLocalOwner ? "own" : "other")} robot: {c / baseSize:0.00} x size (unreadable meshes so far: {unreadable.Count})");
        }
        return c;
    }

    // Own robots outside the menu are drawn on the PlayerVisualsLocal layer.
    // The local layer does not change while running, so resolve it once.
    private static int localLayer = -2;

    private int DisplayLayer(int fallback)
    {
        if (!(IsLocalOwner && !IsMenuAvatar)) return fallback;
        if (localLayer == -2) localLayer = LayerMask.NameToLayer("PlayerVisualsLocal");
        return localLayer >= 0 ? localLayer : fallback;
    }

    /// <summary>
    /// Debug text of owner, feed, quad, eyes and the cameras whose culling mask includes the quad's
    /// layer.
    /// </summary>
    internal string Describe()
    {
        int a = ResolveOwner();
        var wm = WebcamManager.Instance;
        var feed = wm ? wm.GetFeed(a) : null;
        string QuadState() => quad == null ? "no quad"
            : $"quadPos={quad.transform.position} lossy={quad.transform.lossyScale} layer={LayerMask.LayerToName(quad.layer)} active={quad.activeInHierarchy} rend={quadRenderer.enabled} tex={(material.mainTexture ? $"{material.mainTexture.name}{material.mainTexture.width}" : "none")}";
        string EyeState() => visuals && visuals.playerEyes && visuals.playerEyes.eyeLeft ? $"eyeL={visuals.playerEyes.eyeLeft.position} eyeR={visuals.playerEyes.eyeRight.position}" : "no eyes";
        string Cams()
        {
            string seen = "";
            foreach (var cam in Camera.allCameras)
                if (quad && (cam.cullingMask & (1 << quad.layer)) != 0)
                    seen += $"{cam.name}@{cam.transform.position} ";
            return seen;
        }
        return $"{(IsMenuAvatar ? "MENU" : "ROBOT")} actor={a} feed={feed != null} fresh={feed != null && feed.Fresh} ready={geometryReady} {QuadState()} {EyeState()} normalLocal={normal} upLocal={up} camsSeeing=[{Cams()}] layerSrc={(layerSource ? layerSource.name + ":" + layerSource.enabled + ":" + layerSource.gameObject.activeInHierarchy : "null")}";
    }

    /// <summary>
    /// Flat-mode placement in anchor space. Depth and clearance push the quad along normal, offsets
    /// move it in the face plane, and the size is floored at 5% of baseSize.
    /// </summary>
    private void ApplyPlacement(Placement p)
    {
        float size = baseSize * Mathf.Max(0.05f, p.Size);
        var local = center + normal * (p.Depth * baseSize + clearance) + right * (p.OffsetX * baseSize) + up * (p.OffsetY * baseSize);
        var t = quad.transform;
        t.localPosition = local;
        t.localRotation = Quaternion.LookRotation(normal, up);
        t.localScale = new Vector3(size, size, size);
    }

    // Robot axes are axis-aligned in practice: classify the dominant component and
    // normalize, so look directions and the quad frame stay drift-free.
    private static Vector3 Snap(Vector3 v)
    {
        int d = 0;
        for (int i = 1; i < 3; i++)
            if (Mathf.Abs(v[i]) > Mathf.Abs(v[d])) d = i;
        if (Mathf.Abs(v[d]) < 0.85f) return v.normalized;
        var r = Vector3.zero;
        r[d] = Mathf.Sign(v[d]);
        return r;
    }

    /// <summary>
    /// Builds the face frame and size from the eyes, then creates the quad. It returns early,
    /// without setting geometryReady, when the eyes, the anchor, the anchor's scale or the eye
    /// distance are missing or degenerate, so LateUpdate tries again later.
    /// </summary>
    private void TrySetupGeometry()
    {
        var pe = visuals.playerEyes;
        if (!pe || !pe.eyeLeft || !pe.eyeRight)
            return;

        anchor = null;
        var pc = visuals.playerCosmetics;
        if (pc && pc.cosmeticParents != null)
        {
            var headPoint = pc.cosmeticParents.Find(x => x.cosmeticType == SemiFunc.CosmeticType.HEADPOINT);
            if (headPoint != null && headPoint.parent)
                anchor = headPoint.parent;
        }
        // Without a head point, fall back to the eye parent or the head-up transform.
        if (!anchor)
            anchor = pe.eyeLeft.parent ? pe.eyeLeft.parent : visuals.headUpTransform;
        if (!anchor)
            return;

        var ls = anchor.lossyScale;
        // A zero-scale anchor would make the inverse transforms below meaningless.
        if (Mathf.Abs(ls.x * ls.y * ls.z) < 1e-9f)
            return;

        var lP = anchor.InverseTransformPoint(pe.eyeLeft.position);
        var rP = anchor.InverseTransformPoint(pe.eyeRight.position);
        var diff = rP - lP;
        // Eye distance in anchor units; it sets the whole scale.
        float ipd = diff.magnitude;
        if (ipd < 1e-5f)
            return;

        // The face direction comes from the avatar transform, snapped to the axes the
        // head is actually built on.
        var facingT = visuals.transform;
        var n = Snap(anchor.InverseTransformDirection(facingT.forward));
        var u = anchor.InverseTransformDirection(facingT.up);

        // Orthonormalize against the eye axis so the screen shape is not distorted.
        var eyeAxis = diff.normalized;
        n = Vector3.ProjectOnPlane(n, eyeAxis).normalized;
        u = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(u, n), eyeAxis);
        // If up is parallel to the normal or the eye axis, it is rebuilt from the normal and the
        // eye direction.
        if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(n, diff).normalized;
        u = Snap(u.normalized);
        n = Snap(n);

        normal = n;
        up = u;
        // right is the frame's -x, the direction in which the quad's u grows, so the overlay and
        // head-screen UVs match the quad.
        right = Quaternion.LookRotation(normal, up) * Vector3.left;

        // Default padding for the eye depth, used when no usable eye renderer is found.
        float pad = ipd * 0.35f;
        var rend = pe.eyeLeft.GetComponentInChildren<Renderer>(true);
        if (rend)
        {
            var e = rend.bounds.extents;
            float worldRadius = Mathf.Max(e.x, Mathf.Max(e.y, e.z));
            float localRadius = anchor.InverseTransformVector(new Vector3(worldRadius, 0f, 0f)).magnitude;
            // The eye size is accepted only within a plausible range, under twice the eye
            // distance.
            if (localRadius > 1e-5f && localRadius < ipd * 2f)
                pad = localRadius; // full eyeball coverage, not just the iris
            layerSource = rend;
        }

        // Center 1.15 eye radii in front of the eye midpoint, so clearance
        // collisions (which measure from a plane through this center) keep the whole
        // screen ahead of the face even at zero clearance.
        center = (lP + rP) * 0.5f + normal * (pad * 1.15f);
        // Example: an eye distance of 0.1 gives baseSize 0.22.
        baseSize = ipd * 2.2f;

        CreateQuad();
        geometryReady = true;
        Plugin.Log.LogInfo($"Face screen ready on {(IsMenuAvatar ? "menu robot" : "robot")} '{anchor.name}' size {baseSize:0.000} local={IsLocalOwner}");
    }

    /// <summary>
    /// Builds a fresh screen object under the anchor. The shared shader, quad mesh and per-screen
    /// material are created once and reused. The renderer starts disabled until LateUpdate decides
    /// to show it.
    /// </summary>
    private void CreateQuad()
    {
        if (!shader)
            foreach (string name in new[] { "Sprites/Default", "UI/Default", "Unlit/Transparent", "Legacy Shaders/Transparent/Diffuse" })
            {
                shader = Shader.Find(name);
                if (shader) { Plugin.Log.LogInfo($"Using shader {name}"); break; }
            }

        if (!quadMesh)
        {
            quadMesh = new Mesh { name = "WebcamMaskQuad" };
            quadMesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            // u falls as x rises, so u grows along the frame's -x, the same direction as right.
            quadMesh.uv = new[] { new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1) };
            quadMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            quadMesh.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            quadMesh.RecalculateBounds();
            quadMesh.hideFlags = HideFlags.HideAndDontSave;
        }

        if (quad)
            Destroy(quad);

        quad = new GameObject("WebcamMaskScreen");
        quad.transform.SetParent(anchor, false);
        quad.layer = layerSource ? layerSource.gameObject.layer : anchor.gameObject.layer;
        quad.AddComponent<MeshFilter>().sharedMesh = quadMesh;
        quadRenderer = quad.AddComponent<MeshRenderer>();
        if (!material)
            material = new Material(shader) { renderQueue = 3990 };
        quadRenderer.sharedMaterial = material;
        quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        quadRenderer.receiveShadows = false;
        quadRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        quadRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        quadRenderer.enabled = false;
    }
}
