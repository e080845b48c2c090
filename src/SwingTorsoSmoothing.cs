using GameNetcodeStuff;
using UnityEngine;

namespace FirstPersonView
{
    //Drifts the visual torso toward the driven pose through a swing, so the strike reset is invisible.
    internal static class SwingTorsoSmoothing
    {
        //Held during a swing, then eased back.
        private static readonly string[] TorsoPaths =
        {
            "ScavengerModel/metarig/spine/spine.001",
            "ScavengerModel/metarig/spine/spine.001/spine.002",
            "ScavengerModel/metarig/spine/spine.001/spine.002/spine.003",
        };

        /// <summary>
        /// bones, smoothed and written are parallel arrays indexed alike.
        /// </summary>
        private static Transform[] bones = new Transform[0];
        private static Quaternion[] smoothed = new Quaternion[0];
        private static Quaternion[] written = new Quaternion[0];
        private static float weight;                //1 = pose smoothed, 0 = pose applied directly
        private static float tail;                  //keeps the smoothing going for a while after the swing
        private static float wait;
        private static bool frozen;
        private static bool swung;

        public static bool IsActive => weight > 0f;

        public static void Reset()
        {
            bones = new Transform[0];
            smoothed = new Quaternion[0];
            written = new Quaternion[0];
            weight = 0f;
            tail = 0f;
            wait = 0f;
            frozen = false;
            swung = false;
        }

        public static void Apply(LocalBodyState state, PlayerControllerB player)
        {
            if (!ConfigManager.SmoothSwingReturn.Value)
            {
                if (bones.Length != 0) Reset();
                return;
            }

            if (bones.Length == 0 || bones[0] == null)
                CollectBones(player);
            if (bones.Length == 0) return;

            bool holding = player.isPlayerControlled && !player.isPlayerDead && Players.IsActivelyHolding(player);
            bool swinging = holding && Players.IsSwingingShovelLike(player);
            // Must run before swung is updated, because it compares with last frame's swinging to
            // spot the start of a swing.
            UpdateFrozen(player, holding, swinging);
            swung = swinging;

            if (swinging || frozen)
            {
                if (tail <= 0f) weight = 1f;        //fresh entry - don't drift in from a stale value
                // Refreshed each frame of a swing or hold, so the 0.45 s tail, and then the 0.25 s
                // fade, only start once both end.
                tail = 0.45f;
            }
            else if (tail > 0f)
            {
                tail -= Time.deltaTime;
            }

            if (tail <= 0f)
                weight = Mathf.MoveTowards(weight, 0f, Time.deltaTime / 0.25f);      //fade out over 0.25 s
            float tau = swinging ? 0.07f : 0.16f;   //faster tracking while swinging
            // Frame-rate independent easing. At 60 fps while swinging, k = 1 - e^(-0.0167/0.07) ≈
            // 0.21.
            float k = 1f - Mathf.Exp(-Time.deltaTime / tau);

            Transform headBone = state.HeadBone;    //Smoothing torso spine must not move the head.
            Quaternion headRot = headBone != null ? headBone.rotation : Quaternion.identity;

            for (int i = 0; i < bones.Length; i++)
            {
                Transform t = bones[i];
                if (t == null) continue;

                Quaternion drive = t.localRotation;
                if (weight <= 0f)
                {
                    smoothed[i] = drive;                //idle: track the pose, and the swing entry starts exactly here
                    written[i] = drive;
                    continue;
                }

                if (!frozen) smoothed[i] = Quaternion.Slerp(smoothed[i], drive, k);   //frozen: keep the last value
                written[i] = Quaternion.Slerp(drive, smoothed[i], weight);
                t.localRotation = written[i];
            }
            // Only on frames that wrote the spine.
            if (headBone != null && weight > 0f) headBone.rotation = headRot;
        }

        //True while the recoil has stopped but the item is still raised.
        private static void UpdateFrozen(PlayerControllerB player, bool holding, bool swinging)
        {
            if (!holding) 
            {
                frozen = false;
                return;
            }
          
            if (swinging)
            {
                wait = 0f;
                if (!swung) StartSwing(player);
                return;
            }

            // Only StartSwing sets frozen, so a hold without a standing swing never freezes.
            if (!frozen) return;

            wait += Time.deltaTime;
            // Frozen lasts at most 1.5 s after the swing stops, and ends sooner once IsInHoldLung
            // is true.
            frozen = wait < 1.5f && !Players.IsInHoldLung(player);
        }

        //A standing swing holds the last written spine pose; a crouching one does not.
        private static void StartSwing(PlayerControllerB player)
        {
            frozen = !player.isCrouching;
            if (!frozen) return;

            // Starting from the last shown pose keeps the freeze from jumping.
            for (int i = 0; i < smoothed.Length; i++)
                smoothed[i] = written[i];
        }

        private static void CollectBones(PlayerControllerB player)
        {
            // Also reached when bones[0] was destroyed; Reset drops the stale state.
            if (bones.Length != 0) Reset(); 

            Transform root = player.transform;
            int count = 0;
            Transform[] found = new Transform[TorsoPaths.Length];
            foreach (var path in TorsoPaths)
            {
                Transform t = root.Find(path);
                // Missing paths are skipped and the rest packed forward. If none are found, Apply
                // retries the lookup every frame.
                if (t != null) found[count++] = t;
            }

            bones = new Transform[count];
            smoothed = new Quaternion[count];
            written = new Quaternion[count];
            for (int i = 0; i < count; i++)
            {
                bones[i] = found[i];
                smoothed[i] = found[i].localRotation;
                written[i] = smoothed[i];
            }
        }
    }
}
