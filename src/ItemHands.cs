/*
 * Chooses, per held item, whether the local player shows the vanilla arms or the body's arms, and
 * seeds the vanilla arms list in the config. Init subscribes to both list settings so that any
 * edit clears the parsed flag, and Decide then refills the static name sets on its next call.
 * PublishNames walks every registered item, skips names already published or listed, and appends
 * to the vanilla list those whose prefab seems to aim with the item itself. It then rewrites the
 * installed names setting, which keeps every name seen so far.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using UnityEngine;

namespace FirstPersonView
{
    /**
    * Per-item arms choice in the hybrid hands mode.  Items in the vanilla list keep the vanilla arms, items
    * in the body list use the body's arms.
    *
    * Parse the name lists only when a setting changes.
    */
    internal static class ItemHands
    {
        /// <summary>
        /// Both sets compare without case, so "Knife" in the config matches an item named "knife".
        /// </summary>
        private static readonly HashSet<string> VanillaNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> BodyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Never cleared, so a name in both lists is warned about once per run, even after Reset.
        /// </summary>
        private static readonly HashSet<string> WarnedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// False until Decide fills both sets. Reset, and so any edit of either list setting, sets
        /// it back to false.
        /// </summary>
        private static bool listsParsed;

        /// <summary>
        /// Matches the listed words in any case, a lowercase "aim" with no lowercase letter before
        /// it, or a capital "Aim" anywhere. The lookbehind is case-sensitive, so "aimPoint" and
        /// "laserAim" match but "claim" does not.
        /// </summary>
        private static readonly Regex AimPattern = new Regex(
            @"(?i:muzzle|barrel|nozzle|ray ?point|ray ?origin|weapon ?tip|gun ?tip)" +
            @"|(?<![a-z])aim|Aim");
        /// <summary>
        /// Checked against the names of particle fields only, in any case.
        /// </summary>
        private static readonly Regex ParticlePattern = new Regex(@"(?i:spray|shoot|flame|muzzle)");

        /// <summary>
        /// Each call adds another pair of handlers.
        /// </summary>
        public static void Init()
        {
            ConfigManager.VanillaArmsItems.SettingChanged += OnSettingChanged;
            ConfigManager.BodyArmsItems.SettingChanged += OnSettingChanged;
        }

        // Vanilla arms while inspecting, whatever the lists say.
        public static bool UseVanillaArms(PlayerControllerB player, GrabbableObject item)
        {
            // The || short-circuits, so Decide is not called and the lists are not parsed while
            // inspecting.
            return player.IsInspectingItem || Decide(item);
        }

        // Parse the name lists again on next use.
        public static void Reset()
        {
            listsParsed = false;
        }

        /**
        * Adds newly installed items that aim with the item itself to the vanilla arms list, and publishes the
        * installed item names in the config.  Two-handed items are left out: they use the vanilla arms anyway.
        */
        public static void PublishNames()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allItemsList == null || round.allItemsList.itemsList == null)
            {
                return;
            }

            // The names published last time, so an item seen before is never added again, even
            // after it was removed from a list.
            var published = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names from both config lists together; an item the user placed in either list is
            // never added.
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Fill(published, ConfigManager.InstalledItemNames.Value);
            // Joining with a comma works because Fill splits on commas and drops empty parts, so
            // an empty list contributes nothing.
            Fill(listed, ConfigManager.VanillaArmsItems.Value + "," + ConfigManager.BodyArmsItems.Value);

            // Starts from the published names, so names of items no longer registered stay in the
            // setting. Sorting makes the joined text stable, and a name differing only in case
            // from one already present is not added again.
            var installed = new SortedSet<string>(published, StringComparer.OrdinalIgnoreCase);
            var added = new List<string>();
            foreach (Item item in round.allItemsList.itemsList)
            {
                // A name with a comma would split into two keys in the lists.
                if (item == null || string.IsNullOrWhiteSpace(item.itemName) || item.itemName.Contains(","))
                {
                    continue;
                }

                // Trimmed to match the trimmed keys that Fill stores.
                string name = item.itemName.Trim();
                installed.Add(name);

                if (published.Contains(name) || listed.Contains(name) || item.twoHanded || item.twoHandedAnimation
                    || !PointsWithItem(item.spawnPrefab))
                {
                    continue;
                }

                // Adding to listed stops a later item with the same name from being added twice.
                listed.Add(name);
                added.Add(name);
            }

            if (added.Count > 0)
            {
                // Trailing commas and spaces are removed before appending, so "A, " plus "B" gives
                // "A, B" rather than "A, , B".
                string existing = ConfigManager.VanillaArmsItems.Value.Trim().TrimEnd(',').Trim();
                string joined = string.Join(", ", added);
                ConfigManager.VanillaArmsItems.Value = existing.Length > 0 ? existing + ", " + joined : joined;
                Plugin.Log.LogInfo("Added to 'VanillaArmsItems': " + joined);
            }

            string names = string.Join(", ", installed);
            // The setting is only written when the joined text differs.
            if (ConfigManager.InstalledItemNames.Value != names)
            {
                ConfigManager.InstalledItemNames.Value = names;
            }
        }

        private static void OnSettingChanged(object sender, EventArgs e)
        {
            Reset();
        }

        private static bool Decide(GrabbableObject item)
        {
            HandsMode mode = ConfigManager.Hands.Value;
            // Outside hybrid mode the lists are ignored: every mode but ThirdPerson gives the
            // vanilla arms.
            if (mode != HandsMode.Hybrid)
            {
                return mode != HandsMode.ThirdPerson;
            }

            if (!listsParsed)
            {
                Fill(VanillaNames, ConfigManager.VanillaArmsItems.Value);
                Fill(BodyNames, ConfigManager.BodyArmsItems.Value);
                listsParsed = true;
            }

            Item properties = item.itemProperties;
            // Missing properties or a null name give "", which Fill never stores, so such an item
            // matches neither list.
            string name = properties != null ? (properties.itemName ?? "").Trim() : "";
            bool inVanilla = VanillaNames.Contains(name);
            bool inBody = BodyNames.Contains(name);

            // Vanilla wins a double match, with a warning once per name.
            if (inVanilla && inBody && WarnedNames.Add(name))
            {
                Plugin.Log.LogWarning("Item '" + name + "' is in both 'VanillaArmsItems' and 'BodyArmsItems'."
                    + " Using vanilla arms.");
            }

            if (inVanilla)
            {
                return true;
            }

            if (inBody)
            {
                return false;
            }

            // An unlisted item gets the vanilla arms only if it is two-handed; with no properties
            // it gets the body's arms.
            return properties != null && (properties.twoHanded || properties.twoHandedAnimation);
        }

        private static bool PointsWithItem(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }

            // Any exception counts as not aiming, so one broken prefab does not stop PublishNames.
            try
            {
                GrabbableObject item = prefab.GetComponentInChildren<GrabbableObject>(true);
                if (item == null)
                {
                    return false;
                }

                // These item types count as aiming with no further checks.
                if (item is FlashlightItem || item is PatcherTool || item is SprayPaintItem || item is ShotgunItem)
                {
                    return true;
                }

                // The true argument includes inactive children; only perspective cameras count.
                foreach (Camera camera in prefab.GetComponentsInChildren<Camera>(true))
                {
                    if (!camera.orthographic)
                    {
                        return true;
                    }
                }

                // Any line renderer in the prefab counts.
                if (prefab.GetComponentInChildren<LineRenderer>(true) != null)
                {
                    return true;
                }

                return HasAimField(item, prefab.transform);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool HasAimField(GrabbableObject item, Transform root)
        {
            // Walks from the concrete type up to, but not including, GrabbableObject, so only
            // fields declared by subclasses are checked. DeclaredOnly keeps each field from being
            // seen again on derived types.
            for (Type type = item.GetType(); type != null && type != typeof(GrabbableObject); type = type.BaseType)
            {
                FieldInfo[] fields;
                try
                {
                    fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                            BindingFlags.DeclaredOnly);
                }
                catch (Exception)
                {
                    // A type whose fields cannot be listed is skipped; its base types are still
                    // checked.
                    continue;
                }

                foreach (FieldInfo field in fields)
                {
                    if (IsAimField(item, root, field))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool IsAimField(GrabbableObject item, Transform root, FieldInfo field)
        {
            try
            {
                object value = field.GetValue(item);
                if (value is Transform transform)
                {
                    // IsChildOf is true for the root itself, so the root is excluded and only a
                    // transform below the prefab root with a matching field name counts.
                    return transform != root && transform.IsChildOf(root) && AimPattern.IsMatch(field.Name);
                }
                // Particle fields need only a matching name; their place in the hierarchy is not
                // checked.
                if ((value is ParticleSystem || value is ParticleSystem[]) && ParticlePattern.IsMatch(field.Name))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // One unreadable field must not stop the check of this item.
            }
            return false;
        }

        private static void Fill(HashSet<string> names, string list)
        {
            // Cleared first, so the set mirrors only the latest list text.
            names.Clear();
            // For example " A, ,b " gives the two names "A" and "b".
            foreach (string part in list.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0)
                {
                    names.Add(name);
                }
            }
        }
    }
}
