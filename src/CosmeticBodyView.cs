/*
 * Tracks skinned body renderers whose mesh can lose its head geometry, and swaps in a headless
 * mesh, or a headless and armless one, only while the first-person camera renders. Every other
 * camera gets the original mesh. Rebuild reconciles the tracked bodies against the latest
 * candidate list. It releases bodies that are gone and tracks new ones through MeshSurgery. It
 * remembers meshes that failed so they are not retried, and keeps a shadow-only copy of each body
 * that uses the original mesh. SetFrameState supplies the camera and arm choice that
 * ApplyForCamera and RestoreAfterCamera read. RestoreAll and Reset undo the changes made to
 * renderers and LOD groups.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace FirstPersonView;

internal static class CosmeticBodyView
{
    /// <summary>
    /// Per-renderer record of the meshes to swap between and the settings to put back in
    /// ReleaseBody.
    /// </summary>
    private sealed class RiggedBody
    {
        public SkinnedMeshRenderer Renderer;
        public Mesh Original;
        public Mesh Headless;
        public Mesh HeadlessArmless;
        /// <summary>
        /// The renderer's value before tracking, which ReleaseBody writes back even if tracking
        /// turned it on.
        /// </summary>
        public bool OriginalUpdateWhenOffscreen;
        /// <summary>
        /// Pinned to LOD 0 while tracked and returned to -1 on release; null when no group lists
        /// the renderer.
        /// </summary>
        public LODGroup GoverningLodGroup;
        /// <summary>
        /// Created in UpdateShadowProxy and destroyed in ReleaseBody.
        /// </summary>
        public SkinnedMeshRenderer ShadowProxy;
    }

    /// <summary>
    /// Input to Rebuild: Renderer and HeadBone are required, and the arm bones are only passed on
    /// to MeshSurgery.
    /// </summary>
    internal struct RiggedBodyCandidate
    {
        public SkinnedMeshRenderer Renderer;
        public Transform HeadBone;
        public Transform LeftArmBone;
        public Transform RightArmBone;
    }

    private static readonly List<RiggedBody> Bodies = new();
        /// <summary>
        /// Instance IDs of source meshes that could not be made headless, so later Rebuilds skip
        /// them and each warning is logged once; only Reset clears it.
        /// </summary>
        private static readonly HashSet<int> RejectedMeshes = new();
    private static Camera firstPersonCamera;
    private static bool hideArms;
    /// <summary>
    /// True while at least one body is tracked; when false the per-camera methods return at once.
    /// </summary>
    private static bool active;

    public static bool Active => active;

    /// <summary>
    /// Read by the next ApplyForCamera; useVanillaArms picks the armless mesh when one exists.
    /// </summary>
    public static void SetFrameState(Camera camera, bool useVanillaArms)
    {
        firstPersonCamera = camera;
        hideArms = useVanillaArms;
    }

    public static void Rebuild(List<RiggedBodyCandidate> candidates)
    {
        // Walks backwards so RemoveAt does not skip the next entry. A body is dropped when Unity
        // has destroyed its renderer or meshes, or when the renderer is no longer a candidate, and
        // release restores its renderer first.
        for (int i = Bodies.Count - 1; i >= 0; i--)
        {
            var body = Bodies[i];
            if (body.Renderer == null || body.Original == null || body.Headless == null || !ContainsRenderer(candidates, body.Renderer))
            {
                ReleaseBody(body);
                Bodies.RemoveAt(i);
            }
        }

        foreach (var candidate in candidates)
        {
            // A candidate that throws is rejected without stopping the others.
            try
            {
                TryTrackCandidate(candidate);
            }
            catch (System.Exception ex)
            {
                RejectCandidate(candidate, ex);
            }
        }

        // Recomputed after both passes; proxies are refreshed for kept bodies too, so their layer
        // and enabled state follow the renderer.
        active = Bodies.Count > 0;
        foreach (var body in Bodies)
        {
            UpdateShadowProxy(body);
        }
    }

    private static void TryTrackCandidate(RiggedBodyCandidate candidate)
    {
        var renderer = candidate.Renderer;
        if (renderer == null || candidate.HeadBone == null || FindBody(renderer) != null)
        {
            return;
        }

        var source = renderer.sharedMesh;
        // Meshes MeshSurgery reports as generated are skipped, so a swapped-in mesh is never
        // recorded as a body's Original.
        if (source == null || MeshSurgery.IsGenerated(source.GetInstanceID()) || RejectedMeshes.Contains(source.GetInstanceID()))
        {
            return;
        }

        var headless = MeshSurgery.GetOrCreateHeadlessMesh(source, renderer, candidate.HeadBone);
        // Accepted only if the headless mesh really dropped indices; HashSet.Add returns false on
        // a repeat, so the warning appears once per mesh.
        if (headless == null || !RemovesGeometry(source, headless))
        {
            if (RejectedMeshes.Add(source.GetInstanceID()))
            {
                Plugin.Log.LogWarning($"Mesh '{source.name}' is rigged to head bone but no geometry could be removed from it so its head will not be hidden in first person.");
            }
            return;
        }

        // May be null; ApplyForCamera then falls back to Headless.
        var headlessArmless = MeshSurgery.GetOrCreateHeadlessArmlessMesh(source, renderer, candidate.HeadBone, candidate.LeftArmBone, candidate.RightArmBone);
        var body = new RiggedBody
        {
            Renderer = renderer,
            Original = source,
            Headless = headless,
            HeadlessArmless = headlessArmless,
            OriginalUpdateWhenOffscreen = renderer.updateWhenOffscreen,
        };

        if (!renderer.updateWhenOffscreen)
        {
            // A squared size under 0.000001 means a bounds diagonal under 0.001 units, so the
            // renderer gets per-frame bounds instead.
            if (renderer.bounds.size.sqrMagnitude < 0.000001f)
            {
                renderer.updateWhenOffscreen = true;
                Plugin.Log.LogInfo($"Cosmetic '{renderer.name}' had no usable bounds so it was culled from most cameras. Its bounds are now recalculated every frame.");
            }
        }

        body.GoverningLodGroup = FindGoverningLodGroup(renderer);
        if (body.GoverningLodGroup != null)
        {
            // LOD 0 keeps the group from culling the body by camera distance.
            body.GoverningLodGroup.ForceLOD(0);
            Plugin.Log.LogInfo($"Cosmetic '{renderer.name}' is managed by its own level of detail group which culled it on cameras that were far enough away.");
        }

        Bodies.Add(body);
    }

    private static LODGroup FindGoverningLodGroup(SkinnedMeshRenderer renderer)
    {
        // Searches every LODGroup under the root, inactive ones included, and returns the first
        // whose LODs list this renderer.
        var root = renderer.transform.root;
        foreach (var group in root.GetComponentsInChildren<LODGroup>(true))
        {
            foreach (var lod in group.GetLODs())
            {
                foreach (var r in lod.renderers)
                {
                    if (r == renderer) return group;
                }
            }
        }

        return null;
    }

    private static void RejectCandidate(RiggedBodyCandidate candidate, System.Exception ex)
    {
        var renderer = candidate.Renderer;
        var source = renderer != null ? renderer.sharedMesh : null;
        // With no source mesh there is no ID to record, so the exception is dropped.
        if (source == null)
        {
            return;
        }

        if (RejectedMeshes.Add(source.GetInstanceID()))
        {
            Plugin.Log.LogWarning($"Mesh '{source.name}' could not be get ready for first person so its head will stay visible. {ex.Message}");
        }
    }

    private static bool ContainsRenderer(List<RiggedBodyCandidate> candidates, SkinnedMeshRenderer renderer)
    {
        foreach (var candidate in candidates)
        {
            if (candidate.Renderer == renderer) return true;
        }

        return false;
    }

    private static bool RemovesGeometry(Mesh source, Mesh headless)
    {
        // The headless mesh removed geometry if its submesh count or any submesh's index count
        // differs from the source; if all match, it is untouched and is rejected.
        if (headless.subMeshCount != source.subMeshCount)
        {
            return true;
        }

        for (int i = 0; i < source.subMeshCount; i++)
        {
            if (headless.GetIndexCount(i) != source.GetIndexCount(i))
            {
                return true;
            }
        }

        return false;
    }

    public static bool OwnsRenderer(Renderer renderer)
    {
        foreach (var body in Bodies)
        {
            if (body.Renderer == renderer) return true;
        }

        return false;
    }

    private static RiggedBody FindBody(SkinnedMeshRenderer renderer)
    {
        foreach (var body in Bodies)
        {
            if (body.Renderer == renderer) return body;
        }

        return null;
    }

    public static void ApplyForCamera(Camera camera)
    {
        // Other cameras also get Original put back, in case an earlier camera left a swapped mesh;
        // the inequality checks avoid reassigning an unchanged mesh.
        if (!active) return;

        // Only the first-person camera gets a headless body; every other camera sees the original mesh.
        bool applyFirstPersonMesh = camera == firstPersonCamera && FirstPersonBody.HideActive;
        foreach (var body in Bodies)
        {
            var renderer = body.Renderer;
            if (renderer == null) continue;

            if (applyFirstPersonMesh)
            {
                // With hideArms true and an armless mesh built, that mesh is used; otherwise
                // Headless.
                var targetMesh = hideArms && body.HeadlessArmless != null ? body.HeadlessArmless : body.Headless;
                if (targetMesh != null && renderer.sharedMesh != targetMesh)
                {
                    renderer.sharedMesh = targetMesh;
                }
            }
            else if (body.Original != null && renderer.sharedMesh != body.Original)
            {
                renderer.sharedMesh = body.Original;
            }
        }
    }

    public static void RestoreAfterCamera(Camera camera)
    {
        if (!active) return;
        // Only the first-person camera can leave a swapped mesh, so other cameras need no restore.
        if (camera != firstPersonCamera) return;

        foreach (var body in Bodies)
        {
            RestoreBody(body);
        }
    }

    private static void RestoreBody(RiggedBody body)
    {
        var renderer = body.Renderer;
        if (renderer == null || body.Original == null || renderer.sharedMesh == body.Original) return;
        renderer.sharedMesh = body.Original;
    }

    private static void ReleaseBody(RiggedBody body)
    {
        // The mesh, bounds mode, LOD group and proxy are all put back or removed, leaving the
        // renderer as tracking found it.
        RestoreBody(body);
        if (body.Renderer != null)
        {
            body.Renderer.updateWhenOffscreen = body.OriginalUpdateWhenOffscreen;
        }
        if (body.GoverningLodGroup != null)
        {
            // -1 returns the LODGroup to its normal distance based culling.
            body.GoverningLodGroup.ForceLOD(-1);
            body.GoverningLodGroup = null;
        }
        if (body.ShadowProxy != null)
        {
            Object.Destroy(body.ShadowProxy.gameObject);
        }
        body.ShadowProxy = null;
    }

    /// <summary>
    /// Keeps the rejected meshes and camera; Reset clears those as well.
    /// </summary>
    public static void RestoreAll()
    {
        foreach (var body in Bodies)
        {
            ReleaseBody(body);
        }

        Bodies.Clear();
        active = false;
    }

    public static void Reset()
    {
        RestoreAll();
        RejectedMeshes.Clear();
        firstPersonCamera = null;
        hideArms = false;
    }

    private static void UpdateShadowProxy(RiggedBody body)
    {
        var renderer = body.Renderer;
        if (renderer == null) return;

        // The proxy is created once: a sibling under the same parent with the same local
        // transform, sharing bones and root bone so it animates with the body.
        if (body.ShadowProxy == null)
        {
            try
            {
                var go = new GameObject("FPVCosmeticShadowProxy");
                go.transform.SetParent(renderer.transform.parent, false);
                go.transform.localPosition = renderer.transform.localPosition;
                go.transform.localRotation = renderer.transform.localRotation;
                go.transform.localScale = renderer.transform.localScale;

                var proxy = go.AddComponent<SkinnedMeshRenderer>();
                // Original is never swapped by ApplyForCamera, so the proxy's shadows keep the
                // head.
                proxy.sharedMesh = body.Original;
                proxy.bones = renderer.bones;
                proxy.rootBone = renderer.rootBone;
                proxy.sharedMaterials = renderer.sharedMaterials;
                proxy.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                // Per-frame bounds let the proxy follow the bones wherever they move.
                proxy.updateWhenOffscreen = true;
                body.ShadowProxy = proxy;
            }
            catch (System.Exception ex)
            {
                // The body stays tracked without a proxy; ShadowProxy stays null, so the next
                // Rebuild tries again.
                Plugin.Log.LogWarning($"Failed to create cosmetic shadow proxy. {ex.Message}");
                return;
            }
        }

        // Copied on each Rebuild, not each frame.
        body.ShadowProxy.gameObject.layer = renderer.gameObject.layer;
        if (body.ShadowProxy.enabled != renderer.enabled)
        {
            body.ShadowProxy.enabled = renderer.enabled;
        }
    }
}
