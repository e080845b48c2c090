using System;
using System.Collections;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace FirstPersonView
{
    /// <summary>
    /// Reads the emote TooManyEmotes plays for a player. TooManyEmotes is an optional dependency
    /// found by its loaded assembly, so everything of it is read through reflection.
    /// </summary>
    internal static class TooManyEmotesCompat
    {
        private static FieldInfo _controllers;
        private static FieldInfo _isPerforming;
        private static FieldInfo _performing;
        private static FieldInfo _animator;
        private static FieldInfo _emoteName;

        public static bool Present { get; private set; }

        public static void Initialize()
        {
            Present = false;
            Assembly assembly = Reflection.FindAssembly("TooManyEmotes");
            if (assembly == null)
            {
                return;
            }

            Plugin.Log.LogInfo("TooManyEmotes detected.");
            try
            {
                Type controller = assembly.GetType("TooManyEmotes.EmoteControllerPlayer", true);
                _controllers = controller.GetField("allPlayerEmoteControllers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _isPerforming = controller.GetField("isPerformingEmote");
                _performing = controller.GetField("performingEmote");
                _animator = controller.GetField("animator");
                _emoteName = assembly.GetType("TooManyEmotes.UnlockableEmote", true).GetField("emoteName");
                Present = _controllers != null && _isPerforming != null && _performing != null && _animator != null && _emoteName != null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read TooManyEmotes' emote controllers. Its emotes are not told apart as poses. {e.Message}");
            }
        }

        /// <summary>
        /// The emote the player performs now: its name hash, the phase of its animation, and
        /// whether it still blends in. False when no TooManyEmotes emote plays.
        /// </summary>
        public static bool TryGetEmote(PlayerControllerB player, out int emote, out float phase, out bool blending)
        {
            emote = 0;
            phase = 0f;
            blending = false;
            if (!Present)
            {
                return false;
            }

            try
            {
                if (!(_controllers.GetValue(null) is IDictionary controllers) || !controllers.Contains(player))
                {
                    return false;
                }

                object controller = controllers[player];
                object performing = _performing.GetValue(controller);
                if (!(bool)_isPerforming.GetValue(controller) || performing == null || !(_emoteName.GetValue(performing) is string name))
                {
                    return false;
                }

                emote = Animator.StringToHash(name);
                Animator animator = _animator.GetValue(controller) as Animator;
                if (animator != null)
                {
                    phase = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                    blending = animator.IsInTransition(0);
                }
                return true;
            }
            catch (Exception)
            {
                // A controller that cannot be read counts as no emote.
                return false;
            }
        }
    }
}
