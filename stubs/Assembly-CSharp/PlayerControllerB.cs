// Stand-in for the game's player (Assembly-CSharp, GameNetcodeStuff.PlayerControllerB): the
// fields the plug-in reads, the look pitch applied each frame, and the two interaction raycasts
// (hover tip and grab) built as the game builds them.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Camera gameplayCamera;
        public Transform cameraContainer;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public Transform localVisor;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Animator playerBodyAnimator;

        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isSprinting;
        public bool isCrouching;
        public bool isJumping;
        public bool isFallingFromJump;
        public bool isWalking;
        public bool performingEmote;
        public bool activatingItem;
        public bool IsInspectingItem;
        public bool isGrabbingObjectAnimation;
        public bool inVehicleAnimation;
        public float handsOnWallWeight;
        // Degrees the camera looks down (negative looks up).
        public float cameraUp;

        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject currentlyGrabbingObject;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public InteractTrigger currentTriggerInAnimationWith;
        public EnemyAI inAnimationWithEnemy;

        public float grabDistance = 3f;
        public int interactableObjectsMask = (1 << 6) | (1 << 8) | (1 << 9) | (1 << 30);
        public Ray interactRay;
        public InteractTrigger hoveringOverTrigger;
        public string cursorTip = string.Empty;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            // Only the local player, its control flag and the body and arms rendering are set in
            // this stub, whereas the game's ConnectClientToPlayerObject does much more setup for
            // the local client.
            StartOfRound.Instance.localPlayerController = this;
            isPlayerControlled = true;
            // The own body only casts its shadow; the first-person arms are drawn instead.
            thisPlayerModel.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            thisPlayerModelArms.enabled = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (gameplayCamera != null)
                gameplayCamera.transform.localRotation = Quaternion.Euler(cameraUp, 0f, 0f);
        }

        /// <summary>
        /// Empty in this stub, unlike the game, whose LateUpdate carries a large share of the
        /// player's per-frame work.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            Transform eye = gameplayCamera.transform;
            interactRay = new Ray(eye.position, eye.forward);
            hoveringOverTrigger = null;
            cursorTip = string.Empty;
            if (!Physics.Raycast(interactRay, out RaycastHit hit, grabDistance, interactableObjectsMask)) return;
            GameObject target = hit.collider.gameObject;
            if (target.layer == 8 || target.layer == 30) return;
            if (target.CompareTag("PhysicsProp"))
            {
                GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
                if (item != null && !item.isHeld && item.itemProperties != null)
                    cursorTip = "Grab " + item.itemProperties.itemName;
            }
            else if (target.CompareTag("InteractTrigger"))
            {
                hoveringOverTrigger = hit.collider.GetComponent<InteractTrigger>();
                if (hoveringOverTrigger != null) cursorTip = hoveringOverTrigger.hoverTip;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            Transform eye = gameplayCamera.transform;
            interactRay = new Ray(eye.position, eye.forward);
            if (!Physics.Raycast(interactRay, out RaycastHit hit, grabDistance, interactableObjectsMask)
                || hit.collider.gameObject.layer == 8 || !hit.collider.CompareTag("PhysicsProp")) return;
            GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
            if (item == null || item.isHeld || isGrabbingObjectAnimation) return;
            currentlyGrabbingObject = item;
            isGrabbingObjectAnimation = true;
            item.parentObject = localItemHolder;
        }
    }
}
