using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;


namespace FirstPersonView
{
    /// <summary>
    /// Lets the player look at the item they're holding in their own body by drawing a purely
    /// visual copy of its meshes at the same place the body hand holds it.
    /// </summary>
    internal static class HeldItemCopy
    {
        private static GrabbableObject item;
        private static int skippedId;
        private static PlayerControllerB holder;
        private static Camera firstPersonCamera;
        // Destroying the whole tree takes the copies with it.
        private static GameObject root;
        private static List<Hidden> hiddenList = new List<Hidden>();
        private static List<Part> parts = new List<Part>();
        private static HashSet<MeshRenderer> lodZero = new HashSet<MeshRenderer>();
        private static HashSet<MeshRenderer> inAnyLod = new HashSet<MeshRenderer>();
        private static List<Material> sourceMaterials = new List<Material>();
        private static List<Material> copyMaterials = new List<Material>();
        private static bool inFrame;
        private static bool captured;

        private sealed class Hidden
        {
            public MeshRenderer Renderer;
            public ShadowCastingMode Shadows;
            public bool WasOff;
            public bool Written;
        }

        // A source mesh and its two copies: one that only casts shadows and one that is drawn
        // without casting any.
        private sealed class Part
        {
            public Hidden Source;
            public MeshFilter SourceFilter;
            public MeshRenderer Shadow;
            public MeshFilter ShadowFilter;
            public MeshRenderer View;
            public MeshFilter ViewFilter;
        }

        /// <summary>
        /// Points the copy at whatever the player is holding right now.
        /// </summary>
        public static void Track(LocalBodyState state, PlayerControllerB player,
            GrabbableObject held, bool showBody, bool useVanillaArms)
        {
            // Any flag off gives a null target, which clears an existing copy below.
            bool copying = ConfigManager.ItemInBodyHand.Value & showBody & useVanillaArms && held != null;
            GrabbableObject target = copying ? held : null;

            // Rebuilt when the target changes or its copy has been destroyed.
            if (!ReferenceEquals(target, item) || (target != null && root == null))
            {
                Clear();

                // A prop that failed to copy is not rebuilt and rescanned every frame for as
                // long as it stays held.
                if (target != null && target.GetInstanceID() != skippedId)
                    Build(target, player);
            }

            // Taken on every call, whether or not an item is being copied.
            firstPersonCamera = state.GameplayCamera;
        }

        /// <summary>
        /// Drops the copy and whatever was hidden for it, for the end of a round.
        /// </summary>
        public static void Reset()
        {
            Clear();
            // Lets a prop skipped earlier be tried again.
            skippedId = 0;
            firstPersonCamera = null;
        }

        /// <summary>
        /// Aligns the copies with the hand.
        /// </summary>
        public static void Place()
        {
            if (item == null || holder == null || root == null)
                return;

            Transform hand = holder.serverItemHolder;
            Item props = item.itemProperties;
            if (hand == null || props == null)
                return;

            Players.GetHeldPose(hand, props, out Vector3 position, out Quaternion rotation);

            root.transform.SetPositionAndRotation(position, rotation);
            // Copies are posed in item-local space, so the root has to carry the item's world
            // scale for them to come out the same size.
            root.transform.localScale = item.transform.lossyScale;

            // Each copy takes its source's position, orientation and size relative to the item.
            Matrix4x4 world2Local = item.transform.worldToLocalMatrix;
            foreach (Part part in parts)
            {
                MeshRenderer source = part.Source.Renderer;
                if (source == null)
                    continue;

                // The source's transform relative to the item. For example, an item at world scale
                // 2 with a source 0.1 up in item space gives a copy at local (0, 0.1, 0), which
                // the root's scale of 2 puts 0.2 above the hand pose.
                Matrix4x4 local = world2Local * source.transform.localToWorldMatrix;
                SetPose(part.Shadow.transform, local);
                SetPose(part.View.transform, local);
                Sync(part, source);
            }
        }

        /// <summary>
        /// Opens the per-camera window that <see cref="ApplyForCamera"/> acts inside.
        /// </summary>
        public static void BeginFrame()
        {
            // A window left open from an earlier frame is closed first, so the sources get their
            // values back before a new capture.
            if (inFrame)
                EndFrame();

            if (item == null || root == null)
            {
                // The held item was destroyed while its copy remains; the copy is hidden until
                // Track clears or rebuilds it.
                if (root != null)
                    root.SetActive(false);
                return;
            }

            inFrame = true;
            captured = false;
        }

        /// <summary>
        /// Remembers the source's own values so it can be turned off per camera and restored
        /// after the frame.
        /// </summary>
        private static void Capture()
        {
            captured = true;
            foreach (Hidden h in hiddenList)
            {
                if (h.Renderer == null)
                    continue;

                // Read at the first camera of each frame, after last frame's EndFrame restored the
                // flag, so this is the renderer's own value and not one written here.
                h.WasOff = h.Renderer.forceRenderingOff;
                h.Shadows = h.Renderer.shadowCastingMode;

                // The shadow copies cast the shadows while the window is open.
                h.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            }

            foreach (Part part in parts)
            {
                MeshRenderer source = part.Source.Renderer;
                // Uses the captured WasOff rather than the live flag, which ApplyForCamera
                // overwrites per camera.
                bool active = source != null && source.enabled
                    && source.gameObject.activeInHierarchy && !part.Source.WasOff;
                ShadowCastingMode shadows = part.Source.Shadows;
                part.Shadow.enabled = active && shadows != ShadowCastingMode.Off;

                // A source that only casts shadows has nothing to show.
                part.View.enabled = active && shadows != ShadowCastingMode.ShadowsOnly;
            }
        }

        /// <summary>
        /// Shows either the item itself or its copy to the camera currently rendering.
        /// </summary>
        public static void ApplyForCamera(Camera camera)
        {
            if (item == null || root == null || !inFrame)
                return;

            if (!captured)
                Capture();

            // This player's own first-person view, or a camera inside the item, sees the item as
            // it is; every other camera sees the copy instead.
            bool fpvPass = camera == firstPersonCamera && FirstPersonBody.HideActive
                || camera.transform.IsChildOf(item.transform);

            foreach (Hidden hidden in hiddenList)
            {
                if (hidden.Renderer == null)
                    continue;

                // Written records what this class set, so EndFrame can tell whether something else
                // has touched the flag since.
                hidden.Written = fpvPass ? hidden.WasOff : true;
                hidden.Renderer.forceRenderingOff = hidden.Written;
            }

            foreach (Part part in parts)
            {
                // The shadow copies stay on in this pass too, since Capture turned the sources'
                // own shadows off, so every camera still gets one set of shadows.
                part.View.forceRenderingOff = fpvPass;
            }
        }

        /// <summary>
        /// Closes the per-camera window, restoring the source's values if a capture actually
        /// ran this frame.
        /// </summary>
        public static void EndFrame()
        {
            if (!inFrame)
                return;
            inFrame = false;

            // No camera drew this frame, so nothing was written.
            if (!captured)
                return;
            captured = false;

            foreach (Hidden hidden in hiddenList)
            {
                if (hidden.Renderer == null)
                    continue;

                // Only undone if nothing else changed the flag in the meantime.
                if (hidden.Renderer.forceRenderingOff == hidden.Written)
                    hidden.Renderer.forceRenderingOff = hidden.WasOff;

                // Shadow mode is always restored, since Capture always overwrote it.
                hidden.Renderer.shadowCastingMode = hidden.Shadows;
            }
        }

        /// <summary>
        /// Drops the copy and whatever was hidden for it.
        /// </summary>
        private static void Clear()
        {
            // Runs before the lists are emptied; otherwise renderers left forced off or shadowless
            // would never get their values back.
            EndFrame();
            hiddenList.Clear();
            parts.Clear();

            if (root != null)
                Object.Destroy(root);

            root = null;
            item = null;
            holder = null;
        }

        private static void Build(GrabbableObject target, PlayerControllerB player)
        {
            // Remembered so a prop that cannot be copied is not checked again every frame.
            if (!CanCopy(target))
            {
                // Holds one id only; a different prop that fails replaces it.
                skippedId = target.GetInstanceID();
                return;
            }

            try
            {
                CollectLods(target);

                // Everything the copies own lives under this one object, so destroying it
                // removes them all.
                root = new GameObject("FPVHeldItemCopy");
                // Assigned before the copies are made; if making them throws, the partial root
                // remains and Track does not rebuild it.
                item = target;
                holder = player;

                foreach (MeshRenderer renderer in target.GetComponentsInChildren<MeshRenderer>(true))
                {
                    int layer = renderer.gameObject.layer;

                    // Renderers on these layers are neither hidden nor copied.
                    if (layer == 14 || layer == 22)
                        continue;

                    var hidden = new Hidden { Renderer = renderer };
                    // Every renderer on the item is hidden from other cameras, including lower LOD
                    // levels and meshless ones that get no copy.
                    hiddenList.Add(hidden);

                    // Only the most detailed level, or meshes outside any LOD group, get copies.
                    bool core = lodZero.Contains(renderer) || !inAnyLod.Contains(renderer);
                    MeshFilter sourceFilter = renderer.GetComponent<MeshFilter>();
                    if (core && sourceFilter != null && sourceFilter.sharedMesh != null)
                    {
                        Part part = new Part
                        {
                            Source = hidden,
                            SourceFilter = sourceFilter,
                            Shadow = MakeCopy(renderer, sourceFilter, ShadowCastingMode.ShadowsOnly,
                                out MeshFilter shadowFilter),
                            ShadowFilter = shadowFilter,
                            View = MakeCopy(renderer, sourceFilter, ShadowCastingMode.Off,
                                out MeshFilter viewFilter),
                            ViewFilter = viewFilter
                        };

                        parts.Add(part);
                    }
                }
            }
            finally
            {
                lodZero.Clear();
                // Cleared even if building throws, so no renderers stay referenced after the
                // build.
                inAnyLod.Clear();
            }
        }

        /// <summary>
        /// False when the prop carries a perspective camera or an enabled skinned mesh, neither
        /// of which a mesh copy can reproduce.
        /// </summary>
        private static bool CanCopy(GrabbableObject target)
        {
            foreach (Camera cam in target.GetComponentsInChildren<Camera>(true))
            {
                // Orthographic cameras do not block copying.
                if (!cam.orthographic)
                    return false;
            }

            foreach (SkinnedMeshRenderer skinned in target.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // A disabled skinned mesh does not block copying.
                if (skinned.enabled)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Records which renderers belong to each item's lod0, so copies can be limited to
        /// those and the lower-detail levels left out.
        /// </summary>
        private static void CollectLods(GrabbableObject target)
        {
            lodZero.Clear();
            inAnyLod.Clear();

            foreach (LODGroup group in target.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                {
                    // Only MeshRenderers can be copied.
                    foreach (Renderer renderer in lods[i].renderers)
                    {
                        // Other renderer types in a LOD level are not recorded, so they are
                        // treated as outside any LOD group.
                        if (renderer is MeshRenderer mesh)
                        {
                            inAnyLod.Add(mesh);
                            if (i == 0)
                                lodZero.Add(mesh);
                        }
                    }
                }
            }
        }

        // Everything but the geometry and shadow mode is taken from the renderer's own values;
        // motion vectors are turned off.
        private static MeshRenderer MakeCopy(MeshRenderer source, MeshFilter sourceFilter,
            ShadowCastingMode shadows, out MeshFilter filter)
        {
            GameObject go = new GameObject(source.name);
            // Same layer so camera culling masks treat the copy like its source.
            go.layer = source.gameObject.layer;
            // Kept local so the pose Place writes is relative to the root.
            go.transform.SetParent(root.transform, false);

            filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = sourceFilter.sharedMesh;

            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = source.sharedMaterials;
            renderer.shadowCastingMode = shadows;
            renderer.receiveShadows = source.receiveShadows;
            renderer.renderingLayerMask = source.renderingLayerMask;
            renderer.lightProbeUsage = source.lightProbeUsage;
            renderer.reflectionProbeUsage = source.reflectionProbeUsage;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

            // Off until a capture decides it should draw.
            renderer.enabled = false;
            return renderer;
        }

        private static void SetPose(Transform copy, Matrix4x4 local)
        {
            // Column 3 holds the translation; any shear in the matrix is lost in rotation and
            // scale.
            copy.localPosition = local.GetColumn(3);
            copy.localRotation = local.rotation;
            copy.localScale = local.lossyScale;
        }

        /// <summary>
        /// Keeps the copy pointed at the source's mesh and materials, writing only what
        /// actually changed.
        /// </summary>
        private static void Sync(Part part, MeshRenderer source)
        {
            Mesh sourceMesh = part.SourceFilter != null ? part.SourceFilter.sharedMesh : null;
            // Only the shadow filter is compared because both filters are always written together.
            // A destroyed source filter gives both copies a null mesh.
            if (part.ShadowFilter.sharedMesh != sourceMesh)
            {
                part.ShadowFilter.sharedMesh = sourceMesh;
                part.ViewFilter.sharedMesh = sourceMesh;
            }

            // Reused lists keep the per-frame check allocation-free; an array is only made when
            // the materials differ, and both copies share it.
            source.GetSharedMaterials(sourceMaterials);
            part.Shadow.GetSharedMaterials(copyMaterials);
            if (SameMaterials())
                return;

            var materials = sourceMaterials.ToArray();
            part.Shadow.sharedMaterials = materials;
            part.View.sharedMaterials = materials;
        }

        private static bool SameMaterials()
        {
            if (sourceMaterials.Count != copyMaterials.Count)
                return false;

            for (int i = 0; i < sourceMaterials.Count; i++)
            {
                // Compares references, so a different material with equal settings still counts as
                // a change.
                if (sourceMaterials[i] != copyMaterials[i])
                    return false;
            }

            return true;
        }
    }
}
