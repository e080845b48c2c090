// Stand-in for MoreCompany's cosmetics (MoreCompany.Cosmetics): the registry of installed
// cosmetics by id, and the application on a player's rig that spawns a copy of a registered
// cosmetic at the bone its type is worn on, rigging its skinned renderers to the player's bones.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MoreCompany.Cosmetics
{
    public enum CosmeticType
    {
        HAT,
        CHEST,
        HIP,
        RIGHT_LOWER_ARM,
        LEFT_SHIN,
        RIGHT_SHIN,
    }

    public class CosmeticInstance : MonoBehaviour
    {
        public string cosmeticId;
        public CosmeticType cosmeticType;
    }

    public static class CosmeticRegistry
    {
        public static Dictionary<string, CosmeticInstance> cosmeticInstances = new Dictionary<string, CosmeticInstance>();
    }

    // Lives on the player's metarig.
    public class CosmeticApplication : MonoBehaviour
    {
        private static readonly Dictionary<CosmeticType, string> AttachBones = new Dictionary<CosmeticType, string>
        {
            { CosmeticType.HAT, "spine.004" },
            { CosmeticType.CHEST, "spine.003" },
            { CosmeticType.HIP, "spine" },
            { CosmeticType.RIGHT_LOWER_ARM, "arm.R_lower" },
            { CosmeticType.LEFT_SHIN, "shin.L" },
            { CosmeticType.RIGHT_SHIN, "shin.R" },
        };

        public List<CosmeticInstance> spawnedCosmetics = new List<CosmeticInstance>();

        // False when the id is not installed, already worn, or the rig has no bone for its type.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ApplyCosmetic(string cosmeticId, bool startEnabled)
        {
            if (!CosmeticRegistry.cosmeticInstances.TryGetValue(cosmeticId, out CosmeticInstance prefab) || prefab == null)
                return false;
            foreach (CosmeticInstance worn in spawnedCosmetics)
                if (worn != null && worn.cosmeticId == cosmeticId) return false;
            Transform bone = FindBone(transform, AttachBones[prefab.cosmeticType]);
            if (bone == null) return false;

            CosmeticInstance spawned = Instantiate(prefab, bone);
            foreach (SkinnedMeshRenderer skinned in spawned.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Transform[] bones = skinned.bones;
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] != null) bones[i] = FindBone(transform, bones[i].name) ?? bones[i];
                skinned.bones = bones;
                if (skinned.rootBone != null) skinned.rootBone = FindBone(transform, skinned.rootBone.name) ?? skinned.rootBone;
            }

            spawned.gameObject.SetActive(startEnabled);
            spawnedCosmetics.Add(spawned);
            return true;
        }

        private static Transform FindBone(Transform at, string name)
        {
            if (at.name == name) return at;
            for (int i = 0; i < at.childCount; i++)
            {
                Transform found = FindBone(at.GetChild(i), name);
                if (found != null) return found;
            }

            return null;
        }
    }
}
