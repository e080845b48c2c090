using GameNetcodeStuff;

namespace FirstPersonView
{
    /**
    * Switches to the vanilla arms while the player sprints, crouches, jumps, walks, emotes or has the hands
    * on a wall, as configured.
    */
    internal static class MovementArmsGate
    {
        private const float WallWeightThreshold = 0.01f;

        // Seconds a new state must hold before it takes effect.
        private const float SwitchDelay = 0.05f;
        private const float ReturnDelay = 0.25f;

        // Advances the debounce timer and returns the debounced state.
        public static bool Update(LocalBodyState state, PlayerControllerB player, float deltaTime)
        {
            // True when any enabled setting matches the current movement.
            bool keep =
                (ConfigManager.VanillaArmsWhileSprinting.Value && player.isSprinting) ||
                (ConfigManager.VanillaArmsWhileCrouching.Value && player.isCrouching) ||
                (ConfigManager.VanillaArmsWhileJumping.Value &&
                    (player.isJumping || player.isFallingFromJump)) ||
                // Sprinting already keeps vanilla, so walking counts only where it is false.
                (ConfigManager.VanillaArmsWhileWalking.Value && player.isWalking && !player.isSprinting) ||
                (ConfigManager.VanillaArmsWhileEmoting.Value && player.performingEmote) ||
                (ConfigManager.VanillaArmsNearWall.Value && player.handsOnWallWeight > WallWeightThreshold);

            // The timer measures how long the new state has held without a break; agreeing again
            // restarts it.
            if (keep == state.MovementArmsActive)
            {
                state.MovementArmsTimer = 0f;
            }
            else
            {
                state.MovementArmsTimer += deltaTime;
                // Switching to vanilla arms waits 0.05 s and returning waits 0.25 s, about 3 and
                // 15 frames at 60 fps.
                float delay = keep ? SwitchDelay : ReturnDelay;
                if (state.MovementArmsTimer >= delay)
                {
                    state.MovementArmsActive = keep;
                    state.MovementArmsTimer = 0f;
                }
            }

            return state.MovementArmsActive;
        }

        public static void Reset(LocalBodyState state)
        {
            // Body arms, with no switch pending.
            state.MovementArmsActive = false;
            state.MovementArmsTimer = 0f;
        }
    }
}
