/*
 * Each frame, Update builds a PoseKey from an emote or from the base layer's state and heaviest
 * clip, layers 1, 3 and 5, a held melee item and an enemy in the animation, and it records the
 * phase of the topmost keyed layer. It compares the new key with the last one to set Changed,
 * Previous and KeyTime. CanSample is set only when nothing is blending or transitioning and the
 * key has held for 0.1 s. CheckLayer keeps per-layer band times across frames, while TryGetClip
 * and IsHoldingMelee fill static caches shared by all trackers.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace FirstPersonView;

// Reads the body pose: the base animation, its phase, and the layers that ride above it
internal sealed class PoseTracker
{
    private static readonly int JumpHash = Animator.StringToHash("Jump");
    private static readonly int LandHash = Animator.StringToHash("JumpLand");
    private static readonly int FallHash = Animator.StringToHash("FallNoJump");
    private static readonly int HurtHash = Animator.StringToHash("Hurt1");
    private static readonly int OverheatHash = Animator.StringToHash("GunOverheat");
    private static readonly int EnemyHash = Animator.StringToHash("Enemy");
    /// <summary>
    /// Maps a clip instance ID to its name hash; it is static, so every tracker shares it.
    /// </summary>
    private static readonly Dictionary<int, int> ClipHashes = new Dictionary<int, int>();
    /// <summary>
    /// Maps a held item type to whether it counts as melee, filled the first time each type is
    /// seen.
    /// </summary>
    private static readonly Dictionary<Type, bool> MeleeTypes = new Dictionary<Type, bool>();

    private readonly List<AnimatorClipInfo> clips = new List<AnimatorClipInfo>();
    /// <summary>
    /// The last time layer 1, 3 or 5 sat in the weak weight band, indexed by layer number;
    /// -infinity means never.
    /// </summary>
    private readonly float[] bandTime = new float[6];

    private object enemyType;
    private int enemyHash;
    /// <summary>
    /// Frames in a row that reused the old key because no clip was found.
    /// </summary>
    private int clipHeld;

    public PoseKey Key;
    public PoseKey Previous;
    public bool HasKey;
    public bool Changed;
    public bool CanSample;
    public float Phase;
    public float KeyTime;

    // Start empty
    public PoseTracker()
    {
        Reset();
    }

    // Forget the last reading
    public void Reset()
    {
        HasKey = false;
        Changed = false;
        CanSample = false;
        // Key, Previous and Phase are left as they were; with HasKey false, the next Update treats
        // its key as new without flagging Changed.
        clipHeld = 0;

        for (int i = 0; i < bandTime.Length; i++)
        {
            // -infinity keeps CheckLayer's 0.1 s settle check from failing before a layer has ever
            // been in the band.
            bandTime[i] = float.NegativeInfinity;
        }
    }

    // Read the pose from a player (call once per frame)
    public void Update(PlayerControllerB player, int emote, float emotePhase, bool emoteBlend)
    {
        float now = Time.time;
        Animator animator = player.playerBodyAnimator;
        PoseKey key;
        int phaseLayer = 0;
        bool stable = true;

        if (emote != 0)
        {
            // An emote replaces the whole key; only Emote is set, so GetPosture reads Other.
            key = new PoseKey(0, 0, 0, 0, 0, 0, emote, 0);
            // Only the fractional part is kept; for example, 2.3 becomes 0.3.
            Phase = emotePhase - Mathf.Floor(emotePhase);
            stable = !emoteBlend;
            clipHeld = 0;
        }
        else if (animator == null || animator.layerCount == 0)
        {
            // With no usable animator, the all-zero key is read and sampling is refused.
            key = new PoseKey(0, 0, 0, 0, 0, 0, 0, 0);
            stable = false;
            clipHeld = 0;
        }
        else
        {
            bool transition = animator.IsInTransition(0);
            // During a transition, the target state names the pose, so the key switches as the
            // blend starts.
            AnimatorStateInfo state = transition ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            int baseState = state.shortNameHash;

            // Jump, landing and falling all fold into the single air state.
            if (baseState == JumpHash || baseState == LandHash || baseState == FallHash)
            {
                baseState = PoseKey.AirHash;
            }

            int layer1 = GetLayerKey(animator, player, 1);
            int layer3 = GetLayerKey(animator, player, 3);
            int layer5 = GetLayerKey(animator, player, 5);
            bool clipOk = TryGetClip(animator, transition, out int clip);
            // While Constants.Camera.Release is not Trigger.None, hurt and gun-overheat gestures
            // on layer 5 are left out of the key but still block sampling.
            bool quickPlaying = Constants.Camera.Release != Trigger.None && IsQuickPlaying(animator);

            if (quickPlaying && IsQuick(layer5))
            {
                layer5 = 0;
            }

            // The phase follows the highest keyed layer among 5, 3 and 1, or else the base layer.
            phaseLayer = layer5 != 0 ? 5 : layer3 != 0 ? 3 : layer1 != 0 ? 1 : 0;

            // This reads the current state even while the base layer is transitioning.
            float normalized = animator.GetCurrentAnimatorStateInfo(phaseLayer).normalizedTime;

            Phase = normalized - Mathf.Floor(normalized);
            stable = !transition;
            stable &= CheckLayer(animator, 1, layer1, now);
            stable &= CheckLayer(animator, 3, layer3, now);
            stable &= CheckLayer(animator, 5, layer5, now);
            stable &= !quickPlaying;

            // When no clip is found, the last key is kept for up to two frames without sampling;
            // on a third miss in a row, a new key is built with clip 0, since TryGetClip zeroes
            // the hash.
            if (!clipOk && HasKey && clipHeld < 2)
            {
                clipHeld += 1;
                key = Key;
                stable = false;
            }
            else
            {
                clipHeld = 0;
                key = new PoseKey(baseState, clip, layer1, layer3, layer5, IsHoldingMelee(player) ? 1 : 0, 0, GetEnemyKey(player));
            }
        }

        // Changed is never set on the first reading after Reset.
        Changed = HasKey && !key.Equals(Key);

        if (Changed)
        {
            Previous = Key;
        }

        if (!HasKey || Changed)
        {
            KeyTime = now;
        }

        Key = key;
        HasKey = true;
        // For example, a key first seen at 10.00 s can be sampled from 10.10 s on, as long as it
        // stays stable.
        CanSample = stable && now - KeyTime >= 0.1f;
    }

    // Check whether a layer is still in a weak band or just finishing a fade
    private bool CheckLayer(Animator animator, int layer, int keyed, float now)
    {
        // A layer the animator does not have never blocks sampling.
        if (layer >= animator.layerCount)
        {
            return true;
        }

        float weight = animator.GetLayerWeight(layer);

        // A weight strictly between 0.05 and 0.95 marks the layer as mid-fade.
        if (weight > 0.05f && weight < 0.95f)
        {
            bandTime[layer] = now;
        }

        // The layer stays unstable for 0.1 s after it leaves the band.
        if (now - bandTime[layer] < 0.1f)
        {
            return false;
        }

        // Only a keyed layer must also be out of a transition.
        return keyed == 0 || !animator.IsInTransition(layer);
    }

    // Check whether a state is one of the quicklooked gestures (hurt and gun overheat)
    private static bool IsQuick(int hash)
    {
        return hash == HurtHash || hash == OverheatHash;
    }

    // Check whether a quicklooked gesture is playing now or fading in
    private static bool IsQuickPlaying(Animator animator)
    {
        // Layer 5 must exist before it is read.
        if (animator.layerCount <= 5)
        {
            return false;
        }

        if (IsQuick(animator.GetCurrentAnimatorStateInfo(5).shortNameHash))
        {
            return true;
        }

        return animator.IsInTransition(5) && IsQuick(animator.GetNextAnimatorStateInfo(5).shortNameHash);
    }

    // Check whether the actively held item is a melee weapon
    private static bool IsHoldingMelee(PlayerControllerB player)
    {
        // Players.IsActivelyHolding decides whether the held object is looked at all.
        if (!Players.IsActivelyHolding(player))
        {
            return false;
        }

        GrabbableObject item = player.currentlyHeldObjectServer;

        // The basegame shovel is always a melee weapon
        if (item is Shovel)
        {
            return true;
        }

        // Shovels return before the cache; other types are worked out once and then looked up.
        Type type = item.GetType();

        if (MeleeTypes.TryGetValue(type, out bool known))
        {
            return known;
        }

        bool melee = false;

        // Walk the type chain looking for a melee weapon base
        for (Type chain = type; chain != null && !melee; chain = chain.BaseType)
        {
            // Matches by type name at any level of the inheritance chain.
            melee = chain.Name == "JMeleeWeapon";
        }

        MeleeTypes[type] = melee;

        return melee;
    }

    // Get a key for the currently playing state of a layer ('0' when the layer is out or not visible)
    private static int GetLayerKey(Animator animator, PlayerControllerB player, int layer)
    {
        // Layers below half weight or with no clip do not shape the key.
        if (layer >= animator.layerCount || animator.GetLayerWeight(layer) < 0.5f || animator.GetCurrentAnimatorClipInfoCount(layer) <= 0)
        {
            return 0;
        }

        // In a vehicle the seated trigger the player is parented to tells the rigs apart
        if (layer == 5 && player.inVehicleAnimation)
        {
            InteractTrigger trigger = player.currentTriggerInAnimationWith;

            if (trigger != null)
            {
                // The trigger's instance ID replaces the state hash, so seats that share a state
                // still give different keys.
                return trigger.GetInstanceID();
            }
        }

        return animator.GetCurrentAnimatorStateInfo(layer).shortNameHash;
    }

    // Resolve the heaviest playing clip to its name hash, cached per clip
    private bool TryGetClip(Animator animator, bool next, out int hash)
    {
        hash = 0;
        clips.Clear();

        if (next)
        {
            animator.GetNextAnimatorClipInfo(0, clips);
        }
        else
        {
            animator.GetCurrentAnimatorClipInfo(0, clips);
        }

        AnimationClip current = null;
        float weight = 0f;

        for (int i = 0; i < clips.Count; i++)
        {
            AnimatorClipInfo info = clips[i];

            // The first clip with the largest weight above zero wins; clips with zero weight are
            // skipped.
            if (info.clip != null && info.weight > weight)
            {
                current = info.clip;
                weight = info.weight;
            }
        }

        if (current == null)
        {
            // No weighted clip was found: returns false with hash 0.
            return false;
        }

        int id = current.GetInstanceID();

        // The name hash is computed once per clip instance.
        if (!ClipHashes.TryGetValue(id, out hash))
        {
            hash = Animator.StringToHash(current.name);
            ClipHashes[id] = hash;
        }

        return true;
    }

    // Get a key for the enemy being interacted with ('0' when there is none)
    private int GetEnemyKey(PlayerControllerB player)
    {
        EnemyAI ai = player.inAnimationWithEnemy;

        if (ai == null)
        {
            return 0;
        }

        EnemyType type = ai.enemyType;

        if (type == null)
        {
            // An AI without a type is keyed as the generic Enemy hash.
            return EnemyHash;
        }

        // The hash is recomputed only when the type object changes; a null name hashes as "Enemy",
        // the same as the case above.
        if (!ReferenceEquals(type, enemyType))
        {
            enemyType = type;
            enemyHash = Animator.StringToHash(type.enemyName ?? "Enemy");
        }

        return enemyHash;
    }
}
