// Stand-in for TooManyEmotes' per-player emote controller: the emote a player performs and the
// animator that plays it, which is all the plug-in reads of it.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TooManyEmotes
{
    public class UnlockableEmote
    {
        public string emoteName;
    }

    public class EmoteControllerPlayer : MonoBehaviour
    {
        public static Dictionary<PlayerControllerB, EmoteControllerPlayer> allPlayerEmoteControllers =
            new Dictionary<PlayerControllerB, EmoteControllerPlayer>();

        public Animator animator;
        public bool isPerformingEmote;
        public UnlockableEmote performingEmote;

        private void Awake()
        {
            var player = GetComponentInParent<PlayerControllerB>();
            animator = gameObject.AddComponent<Animator>();
            if (player != null) allPlayerEmoteControllers[player] = this;
        }

        public void PerformEmote(UnlockableEmote emote)
        {
            performingEmote = emote;
            isPerformingEmote = emote != null;
            if (emote != null) animator.SetState(0, emote.emoteName, 0f);
        }

        public void StopPerformingEmote() => PerformEmote(null);
    }
}
