using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using MoreCompany.Cosmetics;
using UnityEngine;

namespace FirstPersonView
{
    /// <summary>
    /// Controls MoreCompany's cosmetics on the local player while the first-person body is in use.
    /// Each cosmetic is hidden or shown by its type's config entry, by MoreCompany's hidden ids
    /// and by the first-person arms, and is shown as usual to every other camera.
    /// </summary>
    /// <remarks>
    /// MoreCompany is an optional dependency. Nothing here runs unless it is installed.
    /// </remarks>
    internal static class MoreCompanyCompat
    {
        /// <summary>
        /// One entry per MoreCompany cosmetic on the local player, rebuilt in RefreshTracked.
        /// Lights and LightCullingMasks are parallel arrays of the same length.
        /// </summary>
        private sealed class TrackedCosmetic
        {
            /// <summary>The cosmetic's root transform.</summary>
            public Transform Root;

            /// <summary>The renderers under <see cref="Root"/>.</summary>
            public Renderer[] Renderers = Array.Empty<Renderer>();

            /// <summary>The lights under <see cref="Root"/>.</summary>
            public Light[] Lights = Array.Empty<Light>();

            /// <summary>
            /// The culling mask each light in <see cref="Lights"/> is given back, in the same order.
            /// </summary>
            public int[] LightCullingMasks = Array.Empty<int>();

            /// <summary>The layer the cosmetic is drawn on.</summary>
            public int OriginalLayer;

            /// <summary>
            /// The config entry that shows this cosmetic's type in first person, or null where
            /// the type has none.
            /// </summary>
            public ConfigEntry<bool> FirstPersonToggle;

            /// <summary>
            /// True for a cosmetic worn on the right lower arm, which is hidden while the
            /// first-person arms are active.
            /// </summary>
            public bool HiddenByFirstPersonArms;

            /// <summary>Whether it should keep rendering through the local player's first-person camera.</summary>
            public bool ShowInFirstPerson = true;

            /// <summary>MoreCompany's own id for it, as also published in <see cref="ConfigManager.InstalledCosmeticIds"/>.</summary>
            public string CosmeticId = string.Empty;
        }

        /// <summary>
        /// Emptied by Reset and rebuilt whole in RefreshTracked, so no entry outlives a change of
        /// application or cosmetic count.
        /// </summary>
        private static readonly List<TrackedCosmetic> Tracked = new List<TrackedCosmetic>();

        /// <summary>
        /// Parts of each cosmetic, recorded when MoreCompany spawned it (see
        /// <see cref="RecordSpawnedCosmetic"/>), keyed by the cosmetic's instance id, so they
        /// need not be looked up again in <see cref="RefreshTracked"/>. Entries whose root has
        /// been destroyed are removed in <see cref="PruneSpawnedParts"/>.
        /// </summary>
        private static readonly Dictionary<int, SpawnedParts> SpawnedAtApply = new Dictionary<int, SpawnedParts>();
        /// <summary>
        /// Reused buffer for the keys to drop. Removing from SpawnedAtApply while enumerating it
        /// would throw, so keys are collected first and removed afterwards.
        /// </summary>
        private static readonly List<int> DeadParts = new List<int>();

        /// <summary>
        /// Filled by the ApplyCosmetic postfix and consumed by RefreshTracked, but only while Root
        /// is still alive.
        /// </summary>
        private sealed class SpawnedParts
        {
            public Transform Root;
            public Renderer[] Renderers = Array.Empty<Renderer>();
            public Light[] Lights = Array.Empty<Light>();
        }

        /// <summary>The HideCosmetics config, as a set of cosmetic ids.</summary>
        private static readonly HashSet<string> HiddenIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The HideCosmetics value HiddenIds was last built from. The initial value matches an
        /// empty setting, so that setting needs no parsing.
        /// </summary>
        private static string _hiddenIdsSource = string.Empty;
        private static bool _initialized;
        private static bool _isInstalled;
        private static int _trackedApplicationId;
        /// <summary>
        /// Spawned cosmetic counts are never negative, so -1 makes the next RefreshTracked rebuild.
        /// </summary>
        private static int _trackedCount = -1;
        private static Camera _firstPersonCamera;

        /// <summary>
        /// True while the local body is hidden by this mod rather than shown in first person.
        /// Tracked cosmetics are then hidden for every camera.
        /// </summary>
        private static bool _hiddenWithBody;

        /// <summary>
        /// Detects MoreCompany and, the first time this runs, hooks its cosmetic spawning and
        /// publishes the installed cosmetic ids.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            // Set before the install check, so neither a missing MoreCompany nor a failed hook is
            // retried on later calls.
            _initialized = true;
            // Only the registered plugin key is checked here. No MoreCompany type is touched
            // unless it is present.
            _isInstalled = Chainloader.PluginInfos.ContainsKey("me.swipez.melonloader.morecompany");
            if (!_isInstalled)
            {
                return;
            }

            Plugin.Log.LogInfo("MoreCompany detected.");

            // Each step has its own try, so a failing hook does not stop the ids from being
            // published, and the reverse.
            try
            {
                PatchCosmeticSpawn();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not hook MoreCompany cosmetic spawning. Cosmetics that reparent themselves onto bones may stay visible in first person after respawning. {e.Message}");
            }

            try
            {
                PublishInstalledCosmeticIds();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not list the installed MoreCompany cosmetic ids. {e.Message}");
            }
        }

        /// <summary>
        /// Writes the ids of the installed MoreCompany cosmetics, sorted and comma separated, into
        /// <see cref="ConfigManager.InstalledCosmeticIds"/> when they differ from its value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void PublishInstalledCosmeticIds()
        {
            // The keys are copied into a list so they can be sorted. Sorting makes the published
            // value stable across runs with the same cosmetics.
            List<string> ids = new List<string>(CosmeticRegistry.cosmeticInstances.Keys);
            ids.Sort(StringComparer.OrdinalIgnoreCase);
            string value = string.Join(",", ids);
            if (ConfigManager.InstalledCosmeticIds.Value != value)
            {
                ConfigManager.InstalledCosmeticIds.Value = value;
            }
        }

        /// <summary>
        /// Methods that name MoreCompany types stay out of line. Otherwise compiling a caller could
        /// try to load MoreCompany's assembly even when it is not installed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void PatchCosmeticSpawn()
        {
            Plugin.Harmony.Patch(
                original: AccessTools.Method(typeof(CosmeticApplication), nameof(CosmeticApplication.ApplyCosmetic)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(MoreCompanyCompat), nameof(RecordSpawnedCosmetic)))
            );
        }

        /// <summary>
        /// Harmony postfix on CosmeticApplication.ApplyCosmetic: records the transform, renderers
        /// and lights of the cosmetic that was just spawned, so <see cref="RefreshTracked"/> can
        /// reuse them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void RecordSpawnedCosmetic(CosmeticApplication __instance, bool __result)
        {
            // Harmony passes the original's return value as __result. When it is false, nothing
            // was spawned, so there is nothing to record.
            if (!__result)
            {
                return;
            }

            try
            {
                List<CosmeticInstance> spawned = __instance.spawnedCosmetics;
                if (spawned == null || spawned.Count == 0)
                {
                    return;
                }

                // The cosmetic just spawned is taken to be the last one in spawnedCosmetics.
                CosmeticInstance instance = spawned[spawned.Count - 1];
                if (instance == null)
                {
                    return;
                }

                Transform root = instance.transform;
                // The indexer overwrites any earlier entry with the same instance id. The true
                // argument also collects components on inactive children.
                SpawnedAtApply[instance.GetInstanceID()] = new SpawnedParts
                {
                    Root = root,
                    Renderers = root.GetComponentsInChildren<Renderer>(true),
                    Lights = root.GetComponentsInChildren<Light>(true),
                };
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Failed to record a spawned MoreCompany cosmetic. {e.Message}");
            }
        }

        /// <summary>
        /// Forgets every tracked cosmetic and the first-person camera, and prunes destroyed
        /// spawned parts.
        /// </summary>
        public static void Reset()
        {
            // _trackedCount goes back to -1 so the next ApplyLocalCosmeticVisibility rebuilds the
            // tracked list.
            Tracked.Clear();
            PruneSpawnedParts();
            _trackedApplicationId = 0;
            _trackedCount = -1;
            _firstPersonCamera = null;
            _hiddenWithBody = false;
        }

        /// <summary>
        /// Re-applies the hiding to the local player's current MoreCompany cosmetics.
        /// </summary>
        /// <param name="state">The local player's body state.</param>
        /// <param name="player">The local player.</param>
        /// <param name="localBodyVisible">True while this mod shows the local body.</param>
        /// <param name="firstPersonArmsActive">True while the local body shows its own first-person arms.</param>
        /// <param name="hiddenWithBody">True while this mod hides the local body's model.</param>
        public static void ApplyLocalCosmeticVisibility(LocalBodyState state, PlayerControllerB player, bool localBodyVisible, bool firstPersonArmsActive, bool hiddenWithBody)
        {
            if (!_isInstalled || !ConfigManager.EnableMoreCompanyCompatibility.Value)
            {
                StopTracking(true);
                return;
            }

            // The body is neither shown nor hidden by this mod, so there is nothing to control.
            if (!localBodyVisible && !hiddenWithBody)
            {
                // False leaves the cosmetics' objects active and their renderers enabled, as for
                // any other player.
                StopTracking(false);
                return;
            }

            // Stored before anything else, because ApplyForCamera compares each rendering camera
            // against it.
            _firstPersonCamera = player.gameplayCamera;
            _hiddenWithBody = hiddenWithBody;
            // Must run before UpdateRestingState, which reads HiddenIds.
            RefreshHiddenIds();

            // False means either no CosmeticApplication was found or it has no live cosmetics.
            if (!RefreshTracked(state, player))
            {
                StopTracking(false);
                return;
            }

            UpdateRestingState(firstPersonArmsActive);
        }

        /// <summary>
        /// Collects into <paramref name="into"/> the skinned renderers of tracked cosmetics that
        /// have a mesh and are bound to <paramref name="headBone"/>.
        /// </summary>
        public static void CollectRiggedBodies(Transform headBone, List<SkinnedMeshRenderer> into)
        {
            // Cleared even when headBone is null, so the caller never sees stale entries.
            into.Clear();
            if (headBone == null)
            {
                return;
            }

            foreach (TrackedCosmetic cosmetic in Tracked)
            {
                if (cosmetic.Root == null)
                {
                    continue;
                }

                foreach (Renderer renderer in cosmetic.Renderers)
                {
                    if (renderer == null || !(renderer is SkinnedMeshRenderer smr) || smr.sharedMesh == null)
                    {
                        continue;
                    }

                    Transform[] bones = smr.bones;
                    for (int i = 0; i < bones.Length; i++)
                    {
                        // Reference comparison against the bone. The break adds each renderer
                        // once, even if the head bone is listed more than once.
                        if (bones[i] == headBone)
                        {
                            into.Add(smr);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called just before a camera renders. Hides every tracked cosmetic while the body is
        /// hidden, and, for the local player's first-person camera, those not shown in first person.
        /// </summary>
        /// <param name="renderingCamera">The camera about to render.</param>
        public static void ApplyForCamera(Camera renderingCamera)
        {
            if (Tracked.Count == 0)
            {
                return;
            }

            bool localPlayerFirstPerson = renderingCamera == _firstPersonCamera;

            foreach (TrackedCosmetic cosmetic in Tracked)
            {
                if (cosmetic.Root == null)
                {
                    continue;
                }

                // With the body hidden, every camera gets false. Any camera other than the
                // first-person one gets true. The first-person camera gets ShowInFirstPerson.
                SetRenderersEnabled(cosmetic, !_hiddenWithBody && (!localPlayerFirstPerson || cosmetic.ShowInFirstPerson));
            }
        }

        /// <summary>Undoes <see cref="ApplyForCamera"/>.</summary>
        public static void RestoreAfterCamera(Camera renderingCamera)
        {
            if (Tracked.Count == 0)
            {
                return;
            }

            foreach (TrackedCosmetic cosmetic in Tracked)
            {
                if (cosmetic.Root == null)
                {
                    continue;
                }

                // Every camera is restored to the same resting state, so the next camera starts
                // from it whatever the last one was.
                SetRenderersEnabled(cosmetic, !_hiddenWithBody);
            }
        }

        /// <summary>
        /// Finds the local player's CosmeticApplication and rebuilds the tracked list when the
        /// application, its cosmetic count or any tracked cosmetic has changed. Returns whether
        /// any cosmetic is tracked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static bool RefreshTracked(LocalBodyState state, PlayerControllerB player)
        {
            // Cached on the state after the first successful lookup. The as cast yields null if
            // the stored object is not a CosmeticApplication.
            CosmeticApplication application = state.MoreCompanyCosmeticApplication as CosmeticApplication;
            if (application == null)
            {
                // Either missing hierarchy level ends the search, and nothing is tracked.
                Transform metarig = player.transform.Find("ScavengerModel")?.Find("metarig");
                if (metarig == null)
                {
                    return false;
                }

                application = metarig.GetComponent<CosmeticApplication>();
                if (application == null)
                {
                    return false;
                }

                state.MoreCompanyCosmeticApplication = application;
            }

            int applicationId = application.GetInstanceID();
            int count = application.spawnedCosmetics.Count;
            // Fast path: the same application, the same count and no destroyed root keep the
            // current list unchanged.
            if (applicationId == _trackedApplicationId && count == _trackedCount && AllTrackedAlive())
            {
                return Tracked.Count > 0;
            }

            // Rebuild from scratch so a cosmetic that has since been destroyed does not
            // linger in the list.
            Tracked.Clear();
            // Pruned before the lookups below, so entries for destroyed cosmetics do not pile up.
            PruneSpawnedParts();
            _trackedApplicationId = applicationId;
            _trackedCount = count;

            foreach (CosmeticInstance instance in application.spawnedCosmetics)
            {
                if (instance == null)
                {
                    continue;
                }

                Transform root = instance.transform;

                Renderer[] renderers;
                Light[] lights;
                // A recorded entry is used only while its root is alive. Otherwise the parts are
                // collected again from the live transform.
                if (SpawnedAtApply.TryGetValue(instance.GetInstanceID(), out SpawnedParts cached)
                    && cached.Root != null)
                {
                    renderers = cached.Renderers;
                    lights = cached.Lights;
                }
                else
                {
                    renderers = root.GetComponentsInChildren<Renderer>(true);
                    lights = root.GetComponentsInChildren<Light>(true);
                }

                // Recorded once per rebuild. RestoreCosmeticLayer later moves the cosmetic back to
                // this layer.
                int originalLayer = DrawnLayerFor(root, state.ModelRoot);
                // A null light leaves 0 at its index. RestoreLightCullingMasks skips that index
                // anyway.
                int[] lightCullingMasks = new int[lights.Length];
                for (int i = 0; i < lights.Length; i++)
                {
                    if (lights[i] != null)
                    {
                        lightCullingMasks[i] = DrawnCullingMaskFor(lights[i].cullingMask, originalLayer);
                    }
                }

                Tracked.Add(new TrackedCosmetic
                {
                    Root = root,
                    Renderers = renderers,
                    Lights = lights,
                    LightCullingMasks = lightCullingMasks,
                    OriginalLayer = originalLayer,
                    FirstPersonToggle = FirstPersonToggleFor(instance.cosmeticType),
                    HiddenByFirstPersonArms = instance.cosmeticType == CosmeticType.RIGHT_LOWER_ARM,
                    CosmeticId = instance.cosmeticId ?? string.Empty,
                });
            }

            return Tracked.Count > 0;
        }

        private static void PruneSpawnedParts()
        {
            if (SpawnedAtApply.Count == 0)
            {
                return;
            }

            DeadParts.Clear();
            foreach (KeyValuePair<int, SpawnedParts> entry in SpawnedAtApply)
            {
                // Unity's null check also catches a destroyed transform.
                if (entry.Value.Root == null)
                {
                    DeadParts.Add(entry.Key);
                }
            }

            foreach (int key in DeadParts)
            {
                SpawnedAtApply.Remove(key);
            }
        }

        /// <summary>
        /// Reads the HideCosmetics config into <see cref="HiddenIds"/>, but only when its value
        /// has changed since it was last read.
        /// </summary>
        private static void RefreshHiddenIds()
        {
            // A null setting is read as an empty one and yields an empty HiddenIds.
            string value = ConfigManager.HideCosmetics.Value ?? string.Empty;
            if (value == _hiddenIdsSource)
            {
                return;
            }

            _hiddenIdsSource = value;
            HiddenIds.Clear();
            // For example, " a1, ,B2 " gives {"a1", "B2"}. Matching ignores case, so the id "A1"
            // is hidden too.
            foreach (string part in value.Split(','))
            {
                string id = part.Trim();
                if (id.Length > 0)
                {
                    HiddenIds.Add(id);
                }
            }
        }

        /// <summary>
        /// The config entry that shows cosmetics of this type in first person, or null where the
        /// type has none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static ConfigEntry<bool> FirstPersonToggleFor(CosmeticType type)
        {
            // A type with no entry here has no per-type setting and is not hidden by type.
            switch (type)
            {
                case CosmeticType.HAT:
                    return ConfigManager.ShowMoreCompanyHat;
                case CosmeticType.CHEST:
                    return ConfigManager.ShowMoreCompanyChest;
                case CosmeticType.HIP:
                    return ConfigManager.ShowMoreCompanyHip;
                case CosmeticType.RIGHT_LOWER_ARM:
                    return ConfigManager.ShowMoreCompanyRightLowerArm;
                case CosmeticType.LEFT_SHIN:
                    return ConfigManager.ShowMoreCompanyLeftShin;
                case CosmeticType.RIGHT_SHIN:
                    return ConfigManager.ShowMoreCompanyRightShin;
                default:
                    return null;
            }
        }

        /// <summary>True when one of this cosmetic's own renderers is one this mod drew itself.</summary>
        private static bool IsReplacementBody(TrackedCosmetic cosmetic)
        {
            // These renderers stay shown even when ShowCosmetics is off (see UpdateRestingState).
            foreach (Renderer renderer in cosmetic.Renderers)
            {
                if (renderer != null && CosmeticBodyView.OwnsRenderer(renderer))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool AllTrackedAlive()
        {
            foreach (TrackedCosmetic cosmetic in Tracked)
            {
                if (cosmetic.Root == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Works out each tracked cosmetic's ShowInFirstPerson from the body being hidden,
        /// <see cref="ConfigManager.ShowCosmetics"/>, its type's config entry, the first-person
        /// arms and <see cref="HiddenIds"/>. Also makes sure each cosmetic is active, back on its
        /// layer, and has its renderers enabled unless the body is hidden.
        /// </summary>
        private static void UpdateRestingState(bool firstPersonArmsActive)
        {
            foreach (TrackedCosmetic cosmetic in Tracked)
            {
                if (cosmetic.Root == null)
                {
                    continue;
                }

                // All five conditions must hold. Example: a hat with ShowCosmetics on and
                // ShowMoreCompanyHat on, whose id is not in HideCosmetics, is shown in first
                // person. Adding its id to HideCosmetics hides it.
                cosmetic.ShowInFirstPerson = !_hiddenWithBody
                    && (ConfigManager.ShowCosmetics.Value || IsReplacementBody(cosmetic))
                    && (cosmetic.FirstPersonToggle == null || cosmetic.FirstPersonToggle.Value)
                    && !(cosmetic.HiddenByFirstPersonArms && firstPersonArmsActive)
                    && !HiddenIds.Contains(cosmetic.CosmeticId);

                GameObject cosmeticObject = cosmetic.Root.gameObject;
                // StopTracking(true) may have deactivated the object earlier, so it is reactivated
                // before its layer and renderers are set.
                if (!cosmeticObject.activeSelf)
                {
                    cosmeticObject.SetActive(true);
                }

                // Layers are fixed before the renderers are enabled, so nothing is drawn on the
                // hidden layer.
                RestoreCosmeticLayer(cosmetic);
                SetRenderersEnabled(cosmetic, !_hiddenWithBody);
            }
        }

        /// <summary>Stops tracking, putting every tracked cosmetic's renderers back on first.</summary>
        /// <param name="deactivate">
        /// True to deactivate the tracked cosmetics' objects, false to make sure they are active.
        /// </param>
        private static void StopTracking(bool deactivate)
        {
            bool active = !deactivate;
            foreach (TrackedCosmetic cosmetic in Tracked)
            {
                if (cosmetic.Root == null)
                {
                    continue;
                }

                // Renderers are re-enabled even for objects about to be deactivated, so they draw
                // as soon as the objects become active again.
                SetRenderersEnabled(cosmetic, true);
                GameObject cosmeticObject = cosmetic.Root.gameObject;
                if (cosmeticObject.activeSelf != active)
                {
                    cosmeticObject.SetActive(active);
                }
            }

            // Called after the loop, because Reset empties Tracked.
            Reset();
        }

        /// <summary>
        /// The layer a tracked cosmetic is drawn on: its own layer unless that is the hidden
        /// layer 23, else the model root's layer, or the default layer when the model root is
        /// missing or hidden too.
        /// </summary>
        private static int DrawnLayerFor(Transform cosmeticRoot, Transform modelRoot)
        {
            int layer = cosmeticRoot.gameObject.layer;
            if (layer != 23)
            {
                return layer; // already on a normal, visible layer
            }

            if (modelRoot == null || modelRoot.gameObject.layer == 23)
            {
                return 0; // nothing else to match: back to the default layer
            }

            return modelRoot.gameObject.layer;
        }

        /// <summary>Puts the cosmetic back on its drawn layer and its lights' culling masks back.</summary>
        private static void RestoreCosmeticLayer(TrackedCosmetic cosmetic)
        {
            // Only the root's layer is compared. Children left on layer 23 under a correct root
            // are handled by MoveRenderersOffHiddenLayer below.
            if (cosmetic.Root.gameObject.layer != cosmetic.OriginalLayer)
            {
                SetLayerRecursively(cosmetic.Root, cosmetic.OriginalLayer);
                RestoreLightCullingMasks(cosmetic);
            }

            MoveRenderersOffHiddenLayer(cosmetic);
        }

        /// <summary>
        /// Moves every renderer of the cosmetic that sits on the hidden layer 23 onto the
        /// cosmetic's drawn layer.
        /// </summary>
        /// <param name="cosmetic">The tracked cosmetic.</param>
        private static void MoveRenderersOffHiddenLayer(TrackedCosmetic cosmetic)
        {
            foreach (Renderer renderer in cosmetic.Renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                GameObject rendererObject = renderer.gameObject;
                if (rendererObject.layer == 23)
                {
                    rendererObject.layer = cosmetic.OriginalLayer;
                }
            }
        }

        /// <summary>
        /// The culling mask a tracked light is given: a mask that only covers the hidden layer 23
        /// is replaced by the drawn layer, any other mask is kept.
        /// </summary>
        /// <param name="cullingMask">The light's own <see cref="Light.cullingMask"/>.</param>
        /// <param name="drawnLayer">The layer the cosmetic the light belongs to is drawn on.</param>
        private static int DrawnCullingMaskFor(int cullingMask, int drawnLayer)
        {
            // Only an exact match is replaced. For example, 1 << 23 is 8388608, and with drawn
            // layer 0 it becomes 1. Masks that cover layer 23 along with other layers are kept.
            if (cullingMask != 1 << 23)
            {
                return cullingMask;
            }

            return 1 << drawnLayer;
        }

        /// <summary>Sets each tracked light's culling mask to its recorded value.</summary>
        private static void RestoreLightCullingMasks(TrackedCosmetic cosmetic)
        {
            for (int i = 0; i < cosmetic.Lights.Length; i++)
            {
                Light light = cosmetic.Lights[i];
                if (light != null)
                {
                    // Both arrays were built together in RefreshTracked, so i is always in range
                    // for LightCullingMasks.
                    light.cullingMask = cosmetic.LightCullingMasks[i];
                }
            }
        }

        /// <summary>
        /// Sets the layer on the root and every descendant, inactive ones included. The recursion
        /// is as deep as the hierarchy.
        /// </summary>
        private static void SetLayerRecursively(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
            {
                SetLayerRecursively(root.GetChild(i), layer);
            }
        }

        private static void SetRenderersEnabled(TrackedCosmetic cosmetic, bool enabled)
        {
            foreach (Renderer renderer in cosmetic.Renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                // A renderer owned by CosmeticBodyView is never switched off here.
                if (!enabled && CosmeticBodyView.OwnsRenderer(renderer))
                {
                    continue;
                }

                // Assigns only on change, so renderers already in the wanted state are not
                // touched.
                if (renderer.enabled != enabled)
                {
                    renderer.enabled = enabled;
                }
            }
        }
    }
}
