/*
 * Shows a player's webcam picture on their robot's head in one of three ways, and keeps the
 * robot's own face out of the way while the picture shows. LateUpdate drives everything each
 * frame. It works out who owns this avatar and fetches that owner's feed from the manager. It sets
 * up the anchor-local geometry, retrying every half second until that works. It then picks the
 * flat quad, the stretched head with a curved screen, or head-texture overlays from the feed's
 * placement mode. All three share one material, whose main texture is the feed's display texture,
 * and the center, normal, up, right and baseSize measured by TrySetupGeometry. Face hiding, head
 * stretching and overlay visibility each record what they changed, so OnDisable and OnDestroy can
 * put the robot back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WebcamMasks
{
    // One per PlayerAvatarVisuals. Shows the player's webcam on a thin quad parented
    // to the head and facing along the eye line. While it has video it hides the robot's
    // eyes and head cosmetics; with "hide head cosmetics" off only the gear in front of
    // the face is hidden.
    internal class FaceScreen : MonoBehaviour
    {
        /// <summary>
        /// Avatar visuals this screen belongs to, set by Init; LateUpdate does nothing while it is
        /// missing.
        /// </summary>
        private PlayerAvatarVisuals visuals;
        /// <summary>
        /// Transform the quad hangs under, and the frame in which center, normal, up and right are
        /// expressed; chosen by TrySetupGeometry.
        /// </summary>
        private Transform anchor;
        /// <summary>
        /// Left eye renderer: the screens copy its layer, and nothing shows while it is disabled or
        /// inactive.
        /// </summary>
        private Renderer layerSource;

        private GameObject quad;
        private MeshRenderer quadRenderer;
        private Material material;
        /// <summary>
        /// Shared by all screens and looked up once by CreateQuad.
        /// </summary>
        private static Shader shader;
        /// <summary>
        /// One unit-sized quad mesh shared by every screen; each instance sizes it through its own
        /// transform scale.
        /// </summary>
        private static Mesh quadMesh;

        /// <summary>
        /// Set once TrySetupGeometry succeeds; head mode and overlays refuse to start before then.
        /// </summary>
        private bool geometryReady;
        private Vector3 center;     // in front of the eyes midpoint, local to the anchor
        private Vector3 normal;     // face direction, local to the anchor
        /// <summary>
        /// Up and right complete a frame with normal, all local to the anchor and possibly snapped
        /// to its axes.
        /// </summary>
        private Vector3 up;
        private Vector3 right;
        /// <summary>
        /// Eye spacing times 2.2; Size, offsets and Depth in a Placement are multiples of this.
        /// </summary>
        private float baseSize;
        /// <summary>
        /// Unscaled time before which geometry setup is not tried again.
        /// </summary>
        private float nextTry;

        /// <summary>
        /// Renderers this screen forced off, which RestoreFace must switch back on.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        /// <summary>
        /// Base meshes switched on while hiding, each paired with the cosmetic that had them off.
        /// </summary>
        private readonly List<KeyValuePair<GameObject, Cosmetic>> reactivated = new List<KeyValuePair<GameObject, Cosmetic>>();
        private bool faceHidden;
        /// <summary>
        /// EquippedKey value at the last hide; a different key forces a fresh hide.
        /// </summary>
        private int hiddenKey;

        // Head cosmetic slots hidden with the option on.
        private static readonly SemiFunc.CosmeticType[] HeadTypes = new[]
        {
            SemiFunc.CosmeticType.Hat, SemiFunc.CosmeticType.HeadTop, SemiFunc.CosmeticType.Face,
            SemiFunc.CosmeticType.FaceFront, SemiFunc.CosmeticType.Mouth, SemiFunc.CosmeticType.Antenna,
            SemiFunc.CosmeticType.HEAD_MESH, SemiFunc.CosmeticType.SuitHead, SemiFunc.CosmeticType.Ears,
            SemiFunc.CosmeticType.Hair, SemiFunc.CosmeticType.Mask, SemiFunc.CosmeticType.Glasses,
        };

        // Slots that sit in front of the face, hidden with the option off too.
        private static readonly SemiFunc.CosmeticType[] FaceOnlyTypes = new[]
        {
            SemiFunc.CosmeticType.Face, SemiFunc.CosmeticType.FaceFront, SemiFunc.CosmeticType.Mouth,
            SemiFunc.CosmeticType.Mask, SemiFunc.CosmeticType.Glasses,
        };

        // Head-texture mode. The quad is switched off and copies of the head meshes,
        // lifted slightly along their normals, carry the webcam picture instead.
        private readonly List<Overlay> overlays = new List<Overlay>();
        /// <summary>
        /// Overlays are currently shown.
        /// </summary>
        private bool texActive;
        /// <summary>
        /// Set after BuildOverlays copied nothing, so the copy is not retried every frame.
        /// </summary>
        private bool texFailed;
        /// <summary>
        /// Placement values the overlay UVs were last written for; null forces a rewrite.
        /// </summary>
        private string texKey;

        // Screen head. From mode 1 up the head mesh parts are stretched along the head's
        // up axis; in mode 1 a curved screen wraps the front of the stretched head.
        private bool headActive;
        /// <summary>
        /// Head mesh parts with their original scale and position, kept so StopHeadMode can restore
        /// them.
        /// </summary>
        private readonly List<StretchPart> parts = new List<StretchPart>();
        private Transform screenParent;        // first ancestor of the anchor outside all parts
        /// <summary>
        /// Face direction, up and right of the anchor, re-expressed in screenParent's frame.
        /// </summary>
        private Vector3 hN, hU, hR;
        /// <summary>
        /// A point on the head's vertical axis, with its hU component removed.
        /// </summary>
        private Vector3 hAxisC;
        /// <summary>
        /// Lowest and highest extent of the unstretched head along hU, in screenParent's frame.
        /// </summary>
        private float hMinUp, hMaxUp;
        private float hRadius;
        /// <summary>
        /// Stretch factor last applied by UpdateHeadMode, already clamped to 1 to 2.5.
        /// </summary>
        private float lastStretch = 1f;
        private GameObject headScreen;
        private MeshRenderer headRenderer;
        private Mesh headMesh;
        /// <summary>
        /// Shape values the curved mesh was last built for; null forces a rebuild.
        /// </summary>
        private string headMeshKey;

        /// <summary>
        /// Extra distance the flat quad is pushed out along normal, in anchor units, eased toward
        /// clearanceTarget.
        /// </summary>
        private float clearance;
        private float clearanceTarget;
        /// <summary>
        /// Unscaled time of the next clearance measurement.
        /// </summary>
        private float nextClearance;
        /// <summary>
        /// Only the first clearance result per screen is logged.
        /// </summary>
        private bool loggedClearance;

        // True when this screen shows the local player's own webcam (own robot or
        // menu avatar). Set by ResolveOwner.
        internal bool IsLocalOwner { get; private set; }
        /// <summary>
        /// Copied from the visuals by Init; a menu avatar always counts as the local player.
        /// </summary>
        internal bool IsMenuAvatar { get; private set; }
        /// <summary>
        /// True while head mode is on; face hiding then uses the full head slot list whatever the
        /// setting says.
        /// </summary>
        private bool forceHideAll;

        /// <summary>
        /// Must run before the first LateUpdate, since it sets visuals and registers the screen in
        /// WebcamManager.Screens; OnDestroy removes it again.
        /// </summary>
        internal void Init(PlayerAvatarVisuals v)
        {
            visuals = v;
            IsMenuAvatar = v.isMenuAvatar;
            WebcamManager.Screens.Add(this);
        }

        // Cosmetics equipped when we hid the face. Changing them puts new renderers on
        // the face mid-session, so that is part of the key alongside the setting.
        private int EquippedKey()
        {
            // Example: equipped instance IDs 5 and an empty slot with hiding on give
            // ((17*31+5)*31+0)*31+1 = 511253; larger sums wrap silently because the arithmetic is
            // unchecked.
            int h = 17;
            var pc = visuals ? visuals.playerCosmetics : null;
            if (pc)
                foreach (var c in pc.cosmeticEquipped)
                    h = h * 31 + (c ? c.GetInstanceID() : 0);
            // The hide setting is folded in last, so switching it alone also changes the key.
            return h * 31 + ((Plugin.HideHeadCosmetics.Value || forceHideAll) ? 1 : 0);
        }

        /// <summary>
        /// Undoes SetFaceHidden: clears forceRenderingOff on every recorded renderer and switches
        /// the reactivated base meshes off again, skipping entries whose object or cosmetic is
        /// gone.
        /// </summary>
        private void RestoreFace()
        {
            foreach (var r in hidden)
                if (r) r.forceRenderingOff = false;
            hidden.Clear();
            foreach (var kv in reactivated)
                if (kv.Key && kv.Value) kv.Key.SetActive(false);
            reactivated.Clear();
        }

        /// <summary>
        /// Safe to call every frame. Unhiding returns at once when nothing is hidden, and hiding
        /// returns at once when the same equipment and setting are already applied.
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

            int key = EquippedKey();
            if (faceHidden && key == hiddenKey) return;
            // The previous hide is undone first, so renderers of cosmetics removed since then do
            // not stay forced off.
            RestoreFace();
            hiddenKey = key;

            // Eyes: only their renderers are forced off.
            var eyes = visuals.playerEyes;
            // The eyes are always hidden, whatever the cosmetic setting.
            if (eyes)
            {
                // Inactive children are included, so eye parts that become active later are
                // already hidden.
                if (eyes.eyeLeft) hidden.AddRange(eyes.eyeLeft.GetComponentsInChildren<Renderer>(true));
                if (eyes.eyeRight) hidden.AddRange(eyes.eyeRight.GetComponentsInChildren<Renderer>(true));
            }

            // Head cosmetics: every head slot with the option on, otherwise only the slots
            // in front of the face. Items that switch base meshes have deactivated them;
            // those are turned back on while hidden and switched off again on restore.
            var hideTypes = Plugin.HideHeadCosmetics.Value || forceHideAll ? HeadTypes : FaceOnlyTypes;
            var pcs = visuals.playerCosmetics;
            if (pcs)
                foreach (var c in pcs.cosmeticEquipped)
                {
                    // Skips empty slots and types outside the chosen list.
                    if (!c || Array.IndexOf(hideTypes, c.type) < 0) continue;
                    foreach (var t in c.meshParents)
                        if (t) hidden.AddRange(t.GetComponentsInChildren<Renderer>(true));

                    var parent = c.cosmeticTypeAsset;
                    // Only cosmetics whose type asset switches meshes and that have a cosmetic
                    // parent get their base meshes turned back on.
                    if (parent && parent.meshSwitch && c.cosmeticParent != null)
                        foreach (var t in c.cosmeticParent.baseMeshes)
                            if (t && !t.gameObject.activeSelf)
                            {
                                // Only base meshes that are off right now are turned on and
                                // recorded, so meshes that were already on are left alone on
                                // restore.
                                t.gameObject.SetActive(true);
                                reactivated.Add(new KeyValuePair<GameObject, Cosmetic>(t.gameObject, c));
                            }
                }

            // Never hide the screen itself.
            hidden.RemoveAll(r => !r || r == quadRenderer);

            // Applied only after the list is complete and filtered, so a dead entry never reaches
            // this loop.
            foreach (var r in hidden) r.forceRenderingOff = true;
            faceHidden = true;
        }

        /// <summary>
        /// Puts the robot back while the component is disabled: overlays off, face restored,
        /// stretched parts reset. The created objects are kept for reuse when it is enabled again.
        /// </summary>
        private void OnDisable()
        {
            SetOverlaysVisible(false);
            texActive = false;
            SetFaceHidden(false);
            if (headActive) StopHeadMode();
        }

        /// <summary>
        /// Besides restoring the robot, it leaves the manager's list and destroys every object,
        /// mesh and material this instance made; the shared quadMesh and shader stay.
        /// </summary>
        private void OnDestroy()
        {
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
        /// Returns -1 for the local player, the view owner's actor number for a remote robot, or
        /// int.MinValue when no owner can be found, which LateUpdate treats as no feed.
        /// IsLocalOwner is reset first and set on every local path.
        /// </summary>
        private int ResolveOwner()
        {
            IsLocalOwner = false;
            if (!visuals) return int.MinValue;

            // The menu avatar always shows the local player.
            if (IsMenuAvatar)
            {
                IsLocalOwner = true;
                return -1;
            }

            var pa = visuals.playerAvatar;
            if (!pa)
                return int.MinValue;
            // In multiplayer a robot with a view that is not ours belongs to the view's
            // owner; offline, without a view or on our own view it is ours.
            if (SemiFunc.IsMultiplayer() && pa.photonView)
            {
                if (pa.photonView.IsMine) { IsLocalOwner = true; return -1; }
                var view = pa.photonView.Owner;
                // A view without an owner yields int.MinValue, so the robot shows nothing.
                return view == null ? int.MinValue : view.ActorNumber;
            }
            IsLocalOwner = true;
            return -1;
        }

        /// <summary>
        /// Runs after the avatar has animated, so the screens follow the head pose of the same
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!visuals) return;
            int owner = ResolveOwner();

            var mgr = WebcamManager.Instance;
            // GetFeed is only asked for a resolved owner.
            var feed = mgr && owner != int.MinValue ? mgr.GetFeed(owner) : null;
            // The picture shows only for a feed that has a display texture and is fresh.
            bool want = feed != null && feed.Display && feed.Fresh;

            // Setup is attempted only while there is something to show, at most every half second,
            // until it succeeds.
            if (want && !geometryReady && Time.unscaledTime >= nextTry)
            {
                nextTry = Time.unscaledTime + 0.5f;
                TrySetupGeometry();
            }

            // Without a quad, geometry was never set up; the face is restored and nothing else
            // runs.
            if (!quad)
            {
                SetFaceHidden(false);
                return;
            }

            // Nothing is shown while the eye renderer or the anchor is inactive.
            bool avatarActive = !layerSource || (layerSource.enabled && layerSource.gameObject.activeInHierarchy);
            want &= avatarActive && anchor && anchor.gameObject.activeInHierarchy;

            int shape = want ? feed.Placement.Mode : 0;   // 0 flat quad; 1 and up stretch the head, 1 with the wrapped screen, 2 with the head texture
            bool wantHead = want && shape >= 1;

            // The flat quad renders only in mode 0; modes 1 and 2 switch it off.
            quadRenderer.enabled = want && !wantHead;
            // Set before SetFaceHidden, because EquippedKey and the choice of slots read it;
            // flipping it changes the key and triggers a fresh hide with the full list.
            forceHideAll = wantHead;
            SetFaceHidden(want);
            // Mode 2 also stretches the head, since shape >= 1, but hides the curved screen; the
            // overlays then paint the picture onto the stretched mesh.
            UpdateHeadMode(wantHead, feed, shape == 1);
            UpdateHeadTexture(want && shape == 2, feed);
            // What follows only concerns the flat quad's texture, layer and position.
            if (!want || wantHead) return;

            if (material.mainTexture != feed.Display) material.mainTexture = feed.Display;
            // The layer follows the eye, so the quad is seen by the same cameras as the face.
            if (layerSource && quad.layer != layerSource.gameObject.layer)
                quad.layer = layerSource.gameObject.layer;

            // The ideal offset is recomputed about once a second. MoveTowards keeps it
            // sliding rather than jumping, at most half a screen size per second.
            if (Time.unscaledTime >= nextClearance)
            {
                nextClearance = Time.unscaledTime + 1f;
                clearanceTarget = ComputeClearance(feed.Placement);
            }
            // Example: with baseSize 0.2 the step is at most 0.1 per second, so a target 0.05 away
            // is reached in half a second.
            clearance = Mathf.MoveTowards(clearance, clearanceTarget, baseSize * 0.5f * Time.unscaledDeltaTime);

            // Placement is applied every frame, so changes to the feed's settings show up
            // immediately.
            ApplyPlacement(feed.Placement);
        }

        // ------------------------------------------------------------ face mode

        // The Overlay instances are built once and then only toggled.
        private void SetOverlaysVisible(bool on)
        {
            // Overlays whose objects were destroyed are skipped.
            foreach (var o in overlays)
                if (o.Go) o.Go.SetActive(on);
        }

        // Active renderers of the head cosmetics the screen has to clear.
        private readonly HashSet<Renderer> headRendererSet = new HashSet<Renderer>();
        /// <summary>
        /// Slots whose meshes the flat quad has to stay in front of.
        /// </summary>
        private static readonly SemiFunc.CosmeticType[] ClearanceTypes = new[]
        {
            SemiFunc.CosmeticType.HEAD_MESH, SemiFunc.CosmeticType.Ears, SemiFunc.CosmeticType.Hat,
            SemiFunc.CosmeticType.HeadTop, SemiFunc.CosmeticType.Face, SemiFunc.CosmeticType.FaceFront,
            SemiFunc.CosmeticType.Mask, SemiFunc.CosmeticType.Glasses,
        };

        /// <summary>
        /// Gathers active renderers from the base meshes of clearance slots and from equipped
        /// cosmetics of those slots. It returns the shared set, which the next call clears, so a
        /// caller has to finish iterating first.
        /// </summary>
        private IEnumerable<Renderer> HeadRenderers()
        {
            headRendererSet.Clear();

            var pc = visuals.playerCosmetics;
            if (!pc) return headRendererSet;
            if (pc.cosmeticParents != null)
                foreach (var cp in pc.cosmeticParents)
                {
                    // Slots of other types, and slots without base meshes, are skipped.
                    if (cp == null || Array.IndexOf(ClearanceTypes, cp.cosmeticType) < 0 || cp.baseMeshes == null) continue;
                    foreach (var t in cp.baseMeshes)
                        if (t && t.gameObject.activeInHierarchy)
                            foreach (var r in t.GetComponentsInChildren<Renderer>(false))
                                headRendererSet.Add(r);
                }
            foreach (var c in pc.cosmeticEquipped)
            {
                if (!c || Array.IndexOf(ClearanceTypes, c.type) < 0) continue;
                foreach (var t in c.meshParents)
                    if (t) foreach (var r in t.GetComponentsInChildren<Renderer>(false)) headRendererSet.Add(r);
            }
            return headRendererSet;
        }

        // Vertices cached per mesh, since cosmetic meshes do not change over a session.
        // Unreadable meshes fall back to the eight corners of their bounds.
        private static readonly Dictionary<Mesh, Vector3[]> vertCache = new Dictionary<Mesh, Vector3[]>();
        private static readonly Vector3[] cornerBuf = new Vector3[8];

        /// <summary>
        /// Returns the mesh's local vertices, cached per mesh for the whole session. Meshes without
        /// CPU access are added to unreadable, so ComputeClearance treats their eight corners as
        /// one box.
        /// </summary>
        private static Vector3[] GetVerts(Mesh m)
        {
            if (vertCache.TryGetValue(m, out var v)) return v;

            // Recorded before the cache entry is written, so each unreadable mesh is added only
            // once.
            if (!m.isReadable) unreadable.Add(m);
            if (m.isReadable) { try { v = m.vertices; } catch { v = null; } }
            // A readable mesh whose read threw or returned nothing also falls back to its corners,
            // but is not marked unreadable, so its corners are tested one by one.
            if (v == null || v.Length == 0)
            {
                var b = m.bounds;
                v = new Vector3[8];
                // Bits 0, 1 and 2 of i choose minus or plus extent on x, y and z; for example i =
                // 5 gives (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                    v[i] = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            }
            vertCache[m] = v;
            return v;
        }
        private static readonly HashSet<Mesh> unreadable = new HashSet<Mesh>();

        // Finds the furthest point along the face direction of every head cosmetic vertex
        // inside the screen's footprint, and returns how far the quad has to move out to
        // stay in front of it.
        private float ComputeClearance(Placement p)
        {
            // s is half the screen's edge; Size is floored at 0.05.
            float s = baseSize * Mathf.Max(0.05f, p.Size) * 0.5f;
            // q is the screen centre in the face plane without depth, and radial is how far out
            // the screen already sits along normal before any clearance.
            Vector3 q = center + right * (p.OffsetX * baseSize) + up * (p.OffsetY * baseSize);
            float radial = Vector3.Dot(center, normal) + p.Depth * baseSize;
            const float margin = 0.03f;     // relative to the screen's base size

            // Screen footprint: an ellipse for shapes 0 and 1, a rectangle otherwise.
            float ry, rz;
            // ry bounds the right axis and rz the up axis. Example for Shape 0 with s = 0.1: ry =
            // 0.076 and rz = 0.0931.
            switch (p.Shape)
            {
                case 0: ry = 0.80f * s * 0.95f; rz = 0.98f * s * 0.95f; break;
                case 1: ry = rz = 0.98f * s * 0.95f; break;
                default: ry = rz = s * 0.93f; break;
            }
            bool isEllipse = p.Shape <= 1;

            // Highest coordinate along normal found inside the footprint; MinValue means nothing
            // was found.
            float block = float.MinValue;
            foreach (var r in HeadRenderers())
            {
                // Renderers that are forced off or disabled do not show, so they cannot block the
                // screen.
                if (!r || r == quadRenderer || r.forceRenderingOff || !r.enabled) continue;
                Mesh m = null;
                if (r is MeshRenderer) { var f = r.GetComponent<MeshFilter>(); if (f) m = f.sharedMesh; }
                else if (r is SkinnedMeshRenderer smr) m = smr.sharedMesh;
                if (!m) continue;

                var verts = GetVerts(m);
                // Maps the mesh's local vertices into the anchor frame, where q, right, up and
                // normal are expressed.
                var w = anchor.worldToLocalMatrix * r.transform.localToWorldMatrix;

                // Bounds corners only: the whole box counts when it overlaps the screen.
                if (unreadable.Contains(m))
                {
                    float lo0 = float.MaxValue, hi0 = float.MinValue, lo1 = float.MaxValue, hi1 = float.MinValue, maxN = float.MinValue;
                    foreach (var lv in verts)
                    {
                        Vector3 pt = w.MultiplyPoint3x4(lv);
                        Vector3 d = pt - q;
                        float x = Vector3.Dot(d, right), y = Vector3.Dot(d, up);
                        lo0 = Mathf.Min(lo0, x); hi0 = Mathf.Max(hi0, x);
                        lo1 = Mathf.Min(lo1, y); hi1 = Mathf.Max(hi1, y);
                        maxN = Mathf.Max(maxN, Vector3.Dot(pt, normal));
                    }

                    // The box counts when its spans along right and up overlap ±ry and ±rz around
                    // q; its furthest corner along normal then raises block.
                    if (hi0 > -ry && lo0 < ry && hi1 > -rz && lo1 < rz && maxN > block)
                        block = maxN;
                    continue;
                }

                foreach (var lv in verts)
                {
                    Vector3 pt = w.MultiplyPoint3x4(lv);
                    Vector3 d = pt - q;
                    float x = Vector3.Dot(d, right) / ry, y = Vector3.Dot(d, up) / rz;
                    // x and y are scaled by the footprint half-axes, so the ellipse test is x²+y²
                    // < 1 and the rectangle test is |x| < 1 and |y| < 1.
                    bool inside = isEllipse ? x * x + y * y < 1f : Mathf.Abs(x) < 1f && Mathf.Abs(y) < 1f;
                    if (!inside) continue;
                    // Measured from the anchor origin, the same reference radial uses.
                    float n = Vector3.Dot(pt, normal);
                    if (n > block) block = n;
                }
            }

            // Nothing in front of the face.
            if (block == float.MinValue)
                return 0f;

            // Example: block 0.12, baseSize 0.2 and radial 0.1 give 0.12+0.006-0.1 = 0.026.
            // Results are clamped between 0 and 0.8 baseSize, here 0.16.
            float c = Mathf.Clamp(block + baseSize * margin - radial, 0f, baseSize * 0.8f);
            if (!loggedClearance)
            {
                loggedClearance = true;
                Plugin.Log.LogInfo($"Face screen clearance {(IsMenuAvatar ? "menu" : (IsLocalOwner ? "own" : "other"))} robot: {c / baseSize:0.00} x size (unreadable meshes so far: {unreadable.Count})");
            }
            return c;
        }

        /// <summary>
        /// Diagnostic text of the current state. It calls ResolveOwner, so it also refreshes
        /// IsLocalOwner.
        /// </summary>
        internal string Describe()
        {
            int owner = ResolveOwner();
            var mgr = WebcamManager.Instance;
            var feed = mgr ? mgr.GetFeed(owner) : null;
            string s1 = !quad
                ? "no quad"
                : $"quadPos={quad.transform.position} lossy={quad.transform.lossyScale} layer={LayerMask.LayerToName(quad.layer)} active={quad.activeInHierarchy} rend={quadRenderer.enabled} tex={(material.mainTexture ? material.mainTexture.name + material.mainTexture.width : "none")}";
            string s2 = visuals && visuals.playerEyes && visuals.playerEyes.eyeLeft
                ? $"eyeL={visuals.playerEyes.eyeLeft.position} eyeR={visuals.playerEyes.eyeRight.position}"
                : "no eyes";
            string s3 = "";
            // Lists every camera whose culling mask includes the quad's layer.
            foreach (var cam in Camera.allCameras)
                if (quad && (cam.cullingMask & (1 << quad.layer)) != 0) s3 += cam.name + "@" + cam.transform.position + " ";
            return $"{(IsMenuAvatar ? "MENU" : "ROBOT")} actor={owner} feed={feed != null} fresh={feed != null && feed.Fresh} ready={geometryReady} {s1} {s2} normalLocal={normal} upLocal={up} camsSeeing=[{s3}] layerSrc={(layerSource ? layerSource.name + ":" + layerSource.enabled + ":" + layerSource.gameObject.activeInHierarchy : "null")}";
        }

        /// <summary>
        /// Positions the quad from the placement and the current clearance, in baseSize units
        /// within the anchor frame. Example: baseSize 0.2 and Size 1.5 give a 0.3-unit square.
        /// </summary>
        private void ApplyPlacement(Placement p)
        {
            float size = baseSize * Mathf.Max(0.05f, p.Size);
            // clearance lifts the quad off the head cosmetics in front of it.
            Vector3 pos = center + normal * (p.Depth * baseSize + clearance) + right * (p.OffsetX * baseSize) + up * (p.OffsetY * baseSize);
            Transform t = quad.transform;
            t.localPosition = pos;
            // The quad's +z faces along normal while keeping up, which matches the forward-facing
            // normals of the quad mesh.
            t.localRotation = Quaternion.LookRotation(normal, up);
            // Uniform scale; the mesh is 1 unit across.
            t.localScale = new Vector3(size, size, size);
        }

        // ---------------------------------------------------- head-texture mode

        private class Overlay
        {
            /// <summary>
            /// Renderer whose mesh was copied; the copy takes its layer and its transform for UV
            /// projection.
            /// </summary>
            public MeshRenderer Source;   // original cosmetic mesh renderer
            public GameObject Go;
            public Mesh Mesh;
            /// <summary>
            /// Source positions before the lift, used to project the picture.
            /// </summary>
            public Vector3[] Pos;
            /// <summary>
            /// Normals matching Pos, either read from the mesh or computed.
            /// </summary>
            public Vector3[] Nrm;
        }

        private class StretchPart
        {
            /// <summary>
            /// The head mesh part being scaled and moved.
            /// </summary>
            public Transform T;
            public Vector3 OrigScale;
            public Vector3 OrigPos;
            /// <summary>
            /// Local axis of the part, 0 x, 1 y or 2 z, that lies closest to the head's up; only
            /// this axis is scaled.
            /// </summary>
            public int Axis;
            /// <summary>
            /// Height of the part's origin along hU, in screenParent's frame.
            /// </summary>
            public float PivotUp;
            /// <summary>
            /// Lowest bounds corner of this part along hU; ApplyStretch keeps this height fixed.
            /// </summary>
            public float MinUp;
        }

        /// <summary>
        /// Called every frame from LateUpdate. It starts head mode on demand, re-applies the
        /// stretch, and shows the curved screen only when screen is true.
        /// </summary>
        private void UpdateHeadMode(bool on, Feed feed, bool screen)
        {
            if (!on)
            {
                if (headActive) StopHeadMode();
                return;
            }
            // When starting fails, nothing is stretched and the next frame tries again.
            if (!headActive && !StartHeadMode()) return;

            var p = feed.Placement;
            // Stretch values below 1 or above 2.5 are clamped.
            float s = Mathf.Clamp(p.Stretch, 1f, 2.5f);
            lastStretch = s;
            // Re-applied from the original scale every frame, so repeated calls do not compound.
            ApplyStretch(s);
            if (!screen)
            {
                if (headRenderer) headRenderer.enabled = false;
                return;
            }

            BuildHeadMesh(p, s);
            if (headRenderer)
            {
                headRenderer.enabled = true;
                if (material.mainTexture != feed.Display) material.mainTexture = feed.Display;
                if (layerSource && headScreen.layer != layerSource.gameObject.layer)
                    headScreen.layer = layerSource.gameObject.layer;
            }
        }

        // Collects the active head mesh parts, measures them in the screen parent's
        // frame and makes sure the curved screen object exists.
        private bool StartHeadMode()
        {
            // Returns false, leaving headActive off, when there is no head slot, no active part,
            // no screen parent or no measurable height.
            var pc = visuals.playerCosmetics;
            if (!pc || pc.cosmeticParents == null || !geometryReady) return false;

            var head = pc.cosmeticParents.Find(x => x.cosmeticType == SemiFunc.CosmeticType.HEAD_MESH);
            if (head == null || head.baseMeshes == null) return false;

            parts.Clear();
            foreach (var t in head.baseMeshes)
            {
                if (!t || !t.gameObject.activeInHierarchy) continue;
                // Scale and position are captured before any stretch, so StopHeadMode can restore
                // them exactly.
                parts.Add(new StretchPart { T = t, OrigScale = t.localScale, OrigPos = t.localPosition });
            }
            if (parts.Count == 0) return false;

            // The screen hangs on the first ancestor of the anchor that is not inside a
            // stretched part, so the stretch does not distort it.
            screenParent = anchor;
            bool again = true;
            // The search starts over after each step up, because the new parent can itself lie
            // inside another part.
            while (again && screenParent)
            {
                again = false;
                foreach (var q in parts)
                    if (screenParent == q.T || screenParent.IsChildOf(q.T))
                    { screenParent = q.T.parent; again = true; break; }
            }
            if (!screenParent) return false;

            // Directions go from anchor-local to world and then into screenParent's local frame.
            hN = screenParent.InverseTransformDirection(anchor.TransformDirection(normal)).normalized;
            hU = screenParent.InverseTransformDirection(anchor.TransformDirection(up)).normalized;
            hR = screenParent.InverseTransformDirection(anchor.TransformDirection(right)).normalized;
            Vector3 axis = anchor.TransformDirection(up).normalized;  // each part stretches along its local axis closest to this
            bool any = false; Vector3 acc = Vector3.zero;
            int accN = 0;
            float minL = float.MaxValue, maxL = float.MinValue, minR = float.MaxValue, maxR = float.MinValue;
            hMinUp = float.MaxValue; hMaxUp = float.MinValue;

            foreach (var s in parts)
            {
                s.MinUp = float.MaxValue;
                s.PivotUp = Vector3.Dot(screenParent.InverseTransformPoint(s.T.position), hU);
                // The head's world up, expressed in the part's rotated frame; its largest
                // component picks Axis. Example: (0.1, -0.9, 0.3) gives Axis 1.
                Vector3 wax = Quaternion.Inverse(s.T.rotation) * axis;
                s.Axis = 0;
                for (int i = 1; i < 3; i++)
                    if (Mathf.Abs(wax[i]) > Mathf.Abs(wax[s.Axis])) s.Axis = i;

                // Inactive children are measured too; the quad is skipped in case it sits under a
                // part.
                foreach (var f in s.T.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (!f.sharedMesh || f.gameObject == quad) continue;   // never measure the quad
                    var b = f.sharedMesh.bounds;
                    var m = screenParent.worldToLocalMatrix * f.transform.localToWorldMatrix;
                    // Same corner scheme as GetVerts: bits of ci select the sign on each axis.
                    for (int ci = 0; ci < 8; ci++)
                    {
                        var w = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                            new Vector3((ci & 1) == 0 ? -1 : 1, (ci & 2) == 0 ? -1 : 1, (ci & 4) == 0 ? -1 : 1)));
                        float along = Vector3.Dot(w, hU);
                        if (along < hMinUp) hMinUp = along;
                        if (along > hMaxUp) hMaxUp = along;
                        if (along < s.MinUp) s.MinUp = along;
                        float wn = Vector3.Dot(w, hN), wr = Vector3.Dot(w, hR);
                        // minL and maxL measure depth along hN, and minR and maxR measure width
                        // along hR, over all corners of all parts.
                        if (wn < minL) minL = wn; if (wn > maxL) maxL = wn;
                        if (wr < minR) minR = wr; if (wr > maxR) maxR = wr;
                        acc += w; accN++;
                        any = true;
                    }
                }
            }
            // A head shorter than 1e-4 along hU cannot be stretched or wrapped.
            if (!any || hMaxUp - hMinUp < 1e-4f) return false;

            Vector3 c = acc / accN;                     // average of the bounds corners
            // Removing the hU component leaves a point on the head's vertical axis through the
            // average corner.
            hAxisC = c - hU * Vector3.Dot(c, hU);              // circle axis, screen local

            // Radius: a quarter of the head's depth plus width.
            hRadius = 0.25f * ((maxL - minL) + (maxR - minR));

            // The screen object is made once and re-hung on every start.
            if (!headScreen)
            {
                headScreen = new GameObject("WebcamHeadScreen");
                headMesh = new Mesh { name = "WebcamHeadScreen" };
                headScreen.AddComponent<MeshFilter>().sharedMesh = headMesh;
                headRenderer = headScreen.AddComponent<MeshRenderer>();
                headRenderer.sharedMaterial = material;
                headRenderer.shadowCastingMode = ShadowCastingMode.Off;
                headRenderer.receiveShadows = false;
                headRenderer.lightProbeUsage = LightProbeUsage.Off;
                headRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            // SetParent with false keeps the local values, and the mesh is built in screenParent's
            // frame, so an identity local transform is needed.
            headScreen.transform.SetParent(screenParent, false);
            headScreen.transform.localPosition = Vector3.zero;
            headScreen.transform.localRotation = Quaternion.identity;
            headScreen.transform.localScale = Vector3.one;
            // Forces BuildHeadMesh to rebuild, since the frame and measurements may have changed.
            headMeshKey = null;

            headActive = true;
            Plugin.Log.LogInfo($"Screen head on {(IsLocalOwner ? "own" : "other")} robot: {parts.Count} part(s), radius {hRadius:0.000}, height {hMaxUp - hMinUp:0.000}");
            return true;
        }

        // Each part is scaled along its axis and moved so that its lowest point stays put.
        private void ApplyStretch(float s)
        {
            // Example: PivotUp 0.5, MinUp 0.2, s = 2. Scaling about the origin would drop the
            // lowest point to 0.5+(0.2-0.5)*2 = -0.1, so the part is shifted 0.3 up along hU.
            foreach (var q in parts)
            {
                if (!q.T) continue;
                // Scaled from OrigScale, not from the current scale, so the factor never
                // compounds.
                var sc = q.OrigScale; sc[q.Axis] *= s; q.T.localScale = sc;
                float newPivot = q.PivotUp + (q.MinUp - q.PivotUp) * s;
                var shift = screenParent.TransformVector(hU * (q.MinUp - newPivot));
                // The world shift is converted into the part's parent frame; a part without a
                // parent uses it directly.
                q.T.localPosition = q.OrigPos + (q.T.parent ? q.T.parent.InverseTransformVector(shift) : shift);
            }
        }

        /// <summary>
        /// Restores every part that still exists and clears the list, so the next start measures
        /// again.
        /// </summary>
        private void StopHeadMode()
        {
            foreach (var q in parts)
                if (q.T) { q.T.localScale = q.OrigScale; q.T.localPosition = q.OrigPos; }
            parts.Clear();
            if (headRenderer) headRenderer.enabled = false;
            headActive = false;
        }

        // Rebuilds the curved screen when its shape changes. Called every active frame,
        // guarded by a key of the shape values.
        private void BuildHeadMesh(Placement p, float s)
        {
            // rise is the top of the stretched head. Example: hMinUp 0, hMaxUp 0.4 and s = 1.5
            // give rise 0.6 and sz = 0.54 at Size 1.
            float full = hMaxUp - hMinUp;
            float rise = hMinUp + full * s;
            // Depth pushes the arc out from the head, in head heights.
            float outer = hRadius * 1.04f + p.Depth * full;

            // Size is floored at 0.1 here, not at 0.05 as for the flat quad.
            float sz = (rise - hMinUp) * 0.90f * Mathf.Max(0.1f, p.Size);
            float zc = (hMinUp + rise) * 0.5f + p.OffsetY * full * 0.5f;
            // Arc for a screen as wide as it is tall, capped; a capped arc shows only the
            // middle of the picture.
            float arc = Mathf.Min(sz / Mathf.Max(1e-4f, outer), 2.6f);
            // Example: sz 0.54 and outer 0.3 give an arc of 1.8 radians, below the 2.6 cap, so h =
            // 1 and the full width shows. With outer 0.15 the arc caps at 2.6 and h =
            // 2.6*0.15/0.54 ≈ 0.72.
            float h = arc * outer / sz;
            // Each unit of OffsetX turns the arc 0.8 radians around the head.
            float offsetRad = p.OffsetX * 0.8f;

            // Stretch reaches the key through sz and zc, Depth through outer, and Size and the
            // offsets through sz, zc and offsetRad.
            string key =
                $"{outer:0.0000}|{sz:0.0000}|{zc:0.0000}|{offsetRad:0.000}";
            if (key == headMeshKey) return;
            headMeshKey = key;

            // 24 segments give 25 bottom/top vertex pairs and 144 triangle indices.
            const int segs = 24;
            var v = new Vector3[(segs + 1) * 2];
            var uv = new Vector2[v.Length];
            var tris = new int[segs * 6];
            for (int j = 0; j <= segs; j++)
            {
                float fj = j / (float)segs;
                // The arc sweeps around the head's axis, shifted sideways by the offset.
                float a = (fj - 0.5f) * arc + offsetRad;
                var d = Mathf.Cos(a) * hN + Mathf.Sin(a) * hR;
                var base0 = hAxisC + d * outer;
                // Even indices hold the bottom edge and odd indices the top edge at each step
                // around the arc.
                v[j * 2] = base0 + hU * (zc - sz * 0.5f);
                v[j * 2 + 1] = base0 + hU * (zc + sz * 0.5f);
                // u spans 0.5 ± h/2, so h below 1 crops the picture to its middle.
                float u = 0.5f + (fj - 0.5f) * h;
                uv[j * 2] = new Vector2(u, 0f);     // bottom edge
                uv[j * 2 + 1] = new Vector2(u, 1f);
            }
            for (int j = 0; j < segs; j++)
            {
                int i = j * 6, vv = j * 2;
                // Each segment is two triangles across its pair and the next pair.
                tris[i + 0] = vv + 0; tris[i + 1] = vv + 1; tris[i + 2] = vv + 2;
                tris[i + 3] = vv + 1; tris[i + 4] = vv + 3; tris[i + 5] = vv + 2;
            }

            headMesh.Clear();
            headMesh.vertices = v;
            headMesh.uv = uv;
            headMesh.triangles = tris;
            headMesh.RecalculateNormals();
            // Bounds are recalculated so the arc is not culled using the previous shape's bounds.
            headMesh.RecalculateBounds();
        }

        // Head-texture mode: the copies of the head meshes show the picture.
        private void UpdateHeadTexture(bool on, Feed feed)
        {
            // Turning off only hides the overlays; the copied meshes are kept and reused.
            if (!on)
            {
                if (texActive) { SetOverlaysVisible(false); texActive = false; }
                return;
            }

            // The copy is attempted only once; after a failure texFailed blocks retries for the
            // life of this component.
            if (overlays.Count == 0 && !texFailed && !BuildOverlays()) { texFailed = true; return; }
            if (overlays.Count == 0) return;   // nothing could be copied

            // Resetting texKey forces the UVs to be rewritten when the overlays come back.
            if (!texActive) { SetOverlaysVisible(true); texActive = true; texKey = null; }
            if (material.mainTexture != feed.Display) material.mainTexture = feed.Display;

            // Each copy takes the layer of its own source renderer rather than the eye's.
            if (layerSource)
                foreach (var o in overlays)
                    if (o.Go && o.Go.layer != o.Source.gameObject.layer)
                        o.Go.layer = o.Source.gameObject.layer;

            // Runs every active frame; the key inside skips the work when the placement is
            // unchanged.
            UpdateOverlayUVs(feed.Placement);
        }

        /// <summary>
        /// Copies every mesh renderer under the head mesh and suit head slots, inactive ones
        /// included. Returns true when at least one copy was made.
        /// </summary>
        private bool BuildOverlays()
        {
            var pc = visuals.playerCosmetics;
            if (!pc || pc.cosmeticParents == null || !geometryReady) return false;

            // Head mesh and suit head, each copied slightly outward along its normals.
            int made = 0;
            foreach (var ct in new[] { SemiFunc.CosmeticType.HEAD_MESH, SemiFunc.CosmeticType.SuitHead })
            {
                var cp = pc.cosmeticParents.Find(x => x.cosmeticType == ct);
                if (cp == null || cp.baseMeshes == null) continue;

                foreach (var t in cp.baseMeshes)
                {
                    if (!t) continue;
                    foreach (var r in t.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        var f = r.GetComponent<MeshFilter>();
                        if (!f || !f.sharedMesh) continue;
                        // Meshes that cannot be read are skipped; ReadMesh logs the reason.
                        if (!ReadMesh(f.sharedMesh, out var pos, out var nrm, out var tris))
                            continue;

                        // Example: a bounds diagonal of 0.5 lifts each vertex 0.003 along its
                        // normal.
                        float lift = f.sharedMesh.bounds.size.magnitude * 0.006f;
                        var lifted = new Vector3[pos.Length];
                        for (int i = 0; i < lifted.Length; i++) lifted[i] = pos[i] + nrm[i] * lift;

                        var mesh = new Mesh { name = "WebcamHeadTexture" };
                        // 16-bit indices only address 65536 vertices, so larger copies switch to
                        // 32-bit indices.
                        if (lifted.Length > 65000)
                            mesh.indexFormat = IndexFormat.UInt32;
                        mesh.vertices = lifted;
                        mesh.normals = nrm;
                        mesh.uv = new Vector2[lifted.Length];
                        // UVs and colours are only sized here; UpdateOverlayUVs writes them.
                        mesh.colors = new Color[lifted.Length];
                        mesh.triangles = tris;
                        mesh.RecalculateBounds();

                        var go = new GameObject("WebcamHeadTexture");
                        // Parented with false, so the copy sits in the source renderer's local
                        // space exactly like the source mesh.
                        go.transform.SetParent(r.transform, false);
                        go.layer = r.gameObject.layer;
                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var mr = go.AddComponent<MeshRenderer>();
                        mr.sharedMaterial = material;
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        mr.receiveShadows = false;
                        mr.lightProbeUsage = LightProbeUsage.Off;
                        mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                        // Stays inactive until SetOverlaysVisible shows it.
                        go.SetActive(false);
                        overlays.Add(new Overlay { Source = r, Go = go, Mesh = mesh, Pos = pos, Nrm = nrm });
                        made++;
                    }
                }
            }

            Plugin.Log.LogInfo($"Head texture: {made} head mesh(es) copied on {(IsLocalOwner ? "own" : "other")} robot.");
            // Zero copies count as failure, and UpdateHeadTexture then sets texFailed.
            return made > 0;
        }

        // Projects each vertex onto the screen plane for its texture coordinate. Vertex
        // alpha fades out faces turned away from the front and vertices outside the picture.
        private void UpdateOverlayUVs(Placement p)
        {
            // Depth is not part of the key, since projecting onto the screen plane ignores it.
            string key = $"{p.Size:0.000}|{p.OffsetX:0.000}|{p.OffsetY:0.000}";
            if (key == texKey) return;          // unchanged: skip rewriting every mesh
            texKey = key;

            // extent is the picture's full edge; u = 0.5 + distance/extent, so the picture spans
            // ±extent/2 around origin.
            float extent = baseSize * Mathf.Max(0.05f, p.Size);
            Vector3 origin = center + right * (p.OffsetX * baseSize) + up * (p.OffsetY * baseSize);

            foreach (var o in overlays)
            {
                if (!o.Go || !o.Source) continue;
                // Maps the copied mesh's local positions into the anchor frame.
                var use = anchor.worldToLocalMatrix * o.Source.transform.localToWorldMatrix;

                // On a stretched part the mapping is taken from the unstretched pose, so
                // the picture stretches with the head.
                var part = parts.Find(q => q.T &&
                    (o.Source.transform == q.T || o.Source.transform.IsChildOf(q.T)));
                if (part != null && headActive)
                {
                    // The part is put back to its original pose only long enough to read the
                    // matrix, then returned to its stretched pose within the same call.
                    var s0 = part.T.localScale;
                    var p0 = part.T.localPosition;
                    part.T.localScale = part.OrigScale;
                    part.T.localPosition = part.OrigPos;
                    use = anchor.worldToLocalMatrix * o.Source.transform.localToWorldMatrix;
                    part.T.localScale = s0;
                    part.T.localPosition = p0;
                }

                var uv = new Vector2[o.Pos.Length];
                var colors = new Color[o.Pos.Length];
                for (int i = 0; i < uv.Length; i++)
                {
                    Vector3 d = use.MultiplyPoint3x4(o.Pos[i]) - origin;
                    float u = 0.5f + Vector3.Dot(d, right) / extent;
                    float v = 0.5f + Vector3.Dot(d, up) / extent;
                    // Example: a normal whose dot with the face direction is 0.3 gives
                    // (0.3-0.1)/0.35 ≈ 0.57; 0.45 or more gives full alpha, 0.1 or less gives
                    // none.
                    float alpha = Mathf.Clamp01((Vector3.Dot(use.MultiplyVector(o.Nrm[i]).normalized, normal) - 0.1f) / 0.35f);
                    // Vertices more than 0.02 outside the picture in u or v become fully
                    // transparent.
                    if (u < -0.02f || u > 1.02f || v < -0.02f || v > 1.02f) alpha = 0f;
                    // Clamping makes vertices near the edge take the edge texels.
                    uv[i] = new Vector2(Mathf.Clamp01(u), Mathf.Clamp01(v));
                    colors[i] = new Color(1f, 1f, 1f, alpha);
                }
                o.Mesh.uv = uv;
                o.Mesh.colors = colors;
            }
        }

        // Reads positions, normals and triangles, also from meshes without CPU access.
        private static bool ReadMesh(Mesh m, out Vector3[] pos, out Vector3[] nrm, out int[] tris)
        {
            // Returns false when positions or triangles are missing or empty, or when any step
            // throws; throws are logged.
            pos = null; nrm = null; tris = null;
            try
            {
                if (m.isReadable)
                {
                    pos = m.vertices; nrm = m.normals; tris = m.triangles;
                }
                else
                {
                    int n = m.vertexCount;
                    pos = ReadAttribute(m, VertexAttribute.Position, n);
                    // A mesh without a normal attribute gets computed normals further down.
                    nrm = m.HasVertexAttribute(VertexAttribute.Normal) ? ReadAttribute(m, VertexAttribute.Normal, n) : null;

                    // Triangles are recovered from the shared index buffer, using only
                    // each sub-mesh's own slice.
                    using (var ib = m.GetIndexBuffer())
                    {
                        // The index buffer holds 16-bit or 32-bit indices; 16-bit values are
                        // widened into all.
                        var all = new int[ib.count];
                        if (m.indexFormat == IndexFormat.UInt16)
                        {
                            var tmp16 = new ushort[ib.count];
                            ib.GetData(tmp16);
                            for (int i = 0; i < tmp16.Length; i++) all[i] = tmp16[i];
                        }
                        else ib.GetData(all);

                        var list = new List<int>();
                        for (int sm = 0; sm < m.subMeshCount; sm++)
                        {
                            var d = m.GetSubMesh(sm);
                            // Only triangle sub-meshes count; indexStart and baseVertex turn each
                            // slice into absolute vertex indices.
                            if (d.topology != MeshTopology.Triangles) continue;
                            for (int i = 0; i < d.indexCount; i++)
                                list.Add(all[d.indexStart + i] + d.baseVertex);
                        }
                        tris = list.ToArray();
                    }
                }

                if (pos == null || tris == null || pos.Length == 0 || tris.Length == 0)
                    return false;
                // Normals that are missing or do not match the vertex count are computed from the
                // triangles.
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

        // Reads one vertex attribute out of a GPU buffer (for non-readable meshes).
        private static Vector3[] ReadAttribute(Mesh m, VertexAttribute attr, int n)
        {
            // Only 32-bit float attributes with at least three components can be read; anything
            // else throws, and ReadMesh catches it.
            if (m.GetVertexAttributeFormat(attr) != VertexAttributeFormat.Float32 ||
                m.GetVertexAttributeDimension(attr) < 3)
                throw new Exception(attr + " is not float3");

            int stream = m.GetVertexAttributeStream(attr);
            int offset = m.GetVertexAttributeOffset(attr);
            int stride = m.GetVertexBufferStride(stream);
            // The stride covers every attribute in the stream. Example: stride 32 and offset 12
            // put vertex 2's attribute at byte 76.
            var raw = new byte[n * stride];
            using (var buf = m.GetVertexBuffer(stream)) buf.GetData(raw);

            var result = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                int o = i * stride + offset;
                result[i] = new Vector3(BitConverter.ToSingle(raw, o),
                                        BitConverter.ToSingle(raw, o + 4),
                                        BitConverter.ToSingle(raw, o + 8));
            }
            return result;
        }

        /// <summary>
        /// Area-weighted vertex normals: each triangle's unnormalised cross product is added to its
        /// three vertices, then every sum is normalised. Vertices in no triangle stay zero.
        /// </summary>
        private static Vector3[] ComputeNormals(Vector3[] pos, int[] tris)
        {
            var n = new Vector3[pos.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(pos[tris[i + 1]] - pos[tris[i]], pos[tris[i + 2]] - pos[tris[i]]);
                n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            return n;
        }

        // ---------------------------------------------------- quad and geometry

        // Snaps a direction to its dominant axis when it lies close to it.
        private static Vector3 Snap(Vector3 v)
        {
            // Example: (0.1, -0.95, 0.2) snaps to (0, -1, 0), while (0.6, 0.6, 0.5) has no
            // component of 0.85 or more and is only normalised.
            int axis = 0;
            for (int i = 1; i < 3; i++)
                if (Mathf.Abs(v[i]) > Mathf.Abs(v[axis])) axis = i;
            if (Mathf.Abs(v[axis]) < 0.85f) return v.normalized;

            var s = Vector3.zero;
            s[axis] = Mathf.Sign(v[axis]);
            return s;
        }

        /// <summary>
        /// Returns without setting geometryReady whenever a piece is missing, so LateUpdate retries
        /// half a second later.
        /// </summary>
        private void TrySetupGeometry()
        {
            var eyes = visuals.playerEyes;
            if (!eyes || !eyes.eyeLeft || !eyes.eyeRight) return;

            // Anchor: the face cosmetic slot, else the eyes' parent or the head-up transform.
            anchor = null;
            var pc = visuals.playerCosmetics;
            if (pc && pc.cosmeticParents != null)
            {
                // The FaceFront slot's parent is preferred as the anchor when it exists.
                var cp = pc.cosmeticParents.Find(x => x.cosmeticType == SemiFunc.CosmeticType.FaceFront);
                if (cp != null && cp.parent) anchor = cp.parent;
            }
            if (!anchor) anchor = eyes.eyeLeft.parent ? eyes.eyeLeft.parent : visuals.headUpTransform;
            if (!anchor) return;

            // A collapsed scale cannot be inverted.
            var sc = anchor.lossyScale;
            // Example: a scale of (1, 0, 1) gives a product of 0, so setup stops and waits for the
            // next try.
            if (Mathf.Abs(sc.x * sc.y * sc.z) < 1e-9f) return;

            // Face direction and up come from the avatar, in the anchor's frame, made
            // perpendicular to the eye line and snapped to a nearby axis.
            Vector3 le = anchor.InverseTransformPoint(eyes.eyeLeft.position);
            Vector3 re = anchor.InverseTransformPoint(eyes.eyeRight.position);
            Vector3 line = re - le;
            float span = line.magnitude; if (span < 1e-5f) return;

            // The forward and up directions come from the visuals' own transform.
            var cam = visuals.transform;
            Vector3 fwd = Snap(anchor.InverseTransformDirection(cam.forward));
            Vector3 upH = anchor.InverseTransformDirection(cam.up);
            // Forward is made perpendicular to the eye line, and up then perpendicular to both.
            fwd = Vector3.ProjectOnPlane(fwd, line.normalized).normalized;
            upH = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(upH, fwd), line.normalized);
            // When up collapses, it is rebuilt as the cross product of forward and the eye line.
            if (upH.sqrMagnitude < 1e-6f) upH = Vector3.Cross(fwd, line).normalized;   // no usable up
            upH = Snap(upH.normalized);
            fwd = Snap(fwd);

            normal = fwd;
            up = upH;
            // right is the rotated frame's negative x, the direction in which the quad's u
            // coordinate increases.
            right = Quaternion.LookRotation(normal, up) * Vector3.left;

            // The screen sits in front of the eyes by a little more than an eye's size,
            // measured from the eye renderer when it gives a sane value.
            float lift = span * 0.35f;

            var eye = eyes.eyeLeft.GetComponentInChildren<Renderer>(true);
            if (eye)
            {
                var ext = eye.bounds.extents;
                float radius = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
                // Converts the eye's world-space radius into anchor units.
                float local = anchor.InverseTransformVector(new Vector3(radius, 0f, 0f)).magnitude;
                // The measured value is kept only between 1e-5 and twice the eye span; otherwise
                // 0.35 span stays.
                if (local > 1e-5f && local < span * 2f) lift = local;
                layerSource = eye;
            }
            // Example: span 0.1 with no usable eye size gives lift 0.035, so the centre sits
            // 0.04025 in front of the eye midpoint and baseSize is 0.22.
            center = (le + re) * 0.5f + normal * (lift * 1.15f);
            baseSize = span * 2.2f;
            // The quad must exist before geometryReady is set, since LateUpdate uses quadRenderer
            // and material once it is ready.
            CreateQuad();
            geometryReady = true;

            Plugin.Log.LogInfo(
                $"Face screen ready on {(IsMenuAvatar ? "menu robot" : "robot")} '{anchor.name}' size {baseSize:0.000} local={IsLocalOwner}");
        }

        /// <summary>
        /// Builds the quad under the anchor. It runs on each successful setup, replaces any earlier
        /// quad and reuses this screen's material.
        /// </summary>
        private void CreateQuad()
        {
            if (!shader)
            {
                // First transparent shader the game has.
                foreach (var name in new[] { "Sprites/Default", "UI/Default", "Unlit/Transparent", "Legacy Shaders/Transparent/Diffuse" })
                {
                    // If no listed shader is found, shader stays null.
                    shader = Shader.Find(name);
                    if (shader)
                    {
                        Plugin.Log.LogInfo("Using shader " + name);
                        break;
                    }
                }
            }

            if (!quadMesh)
            {
                quadMesh = new Mesh { name = "WebcamMaskQuad" };
                quadMesh.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                    new Vector3(0.5f,  0.5f, 0),  new Vector3(-0.5f, 0.5f, 0),
                };
                // u runs from right to left, v upwards.
                quadMesh.uv = new[]
                {
                    new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1),
                };
                // The triangle order makes the quad face the direction its normals point.
                quadMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                quadMesh.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
                quadMesh.RecalculateBounds();
                // The shared mesh is not saved and is not unloaded along with a scene.
                quadMesh.hideFlags = HideFlags.HideAndDontSave;
            }

            // A quad from an earlier setup is replaced, so only one exists per screen.
            if (quad) Destroy(quad);
            quad = new GameObject("WebcamMaskScreen");
            quad.transform.SetParent(anchor, false);
            // Falls back to the anchor's layer when no eye renderer was found.
            quad.layer = layerSource ? layerSource.gameObject.layer : anchor.gameObject.layer;

            var mf = quad.AddComponent<MeshFilter>();
            mf.sharedMesh = quadMesh;
            quadRenderer = quad.AddComponent<MeshRenderer>();
            // Created once per screen and shared by the quad, the curved head screen and the
            // overlays.
            if (!material)
                material = new Material(shader)
                {
                    // Late in the transparent queue, so it draws after the head.
                    renderQueue = 3990,
                };

            quadRenderer.sharedMaterial = material;
            quadRenderer.shadowCastingMode = ShadowCastingMode.Off;
            quadRenderer.receiveShadows = false;
            quadRenderer.lightProbeUsage = LightProbeUsage.Off;
            quadRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            quadRenderer.enabled = false;       // LateUpdate enables it once a feed is fresh
        }
    }
}
