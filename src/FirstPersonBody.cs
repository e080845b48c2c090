using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace FirstPersonView;

/// <summary>
/// Shows the local body to its own first-person camera with the head cut away, and the whole body
/// to every other camera. A shadow-only proxy keeps the whole body's shadow.
/// </summary>
internal static class FirstPersonBody
{
    private static SkinnedMeshRenderer body;
    private static Mesh original;
    private static Mesh headless;
    private static Mesh headlessArmless;
    private static ShadowCastingMode originalShadows;
    private static SkinnedMeshRenderer shadowProxy;
    private static Camera firstPersonCamera;

    /// <summary>
    /// True unless the body is shown with its own arms; the game's arms are the vanilla ones.
    /// </summary>
    public static bool VanillaArmsShown { get; private set; } = true;

    /// <summary>
    /// True while the first-person camera gets a headless mesh.
    /// </summary>
    public static bool HideActive { get; private set; }

    public static void Update(LocalBodyState state, bool shown, bool vanillaArms)
    {
        if (!shown || state.BodyRenderer == null || state.OriginalBodyMesh == null)
        {
            Restore();
            return;
        }

        if (body != state.BodyRenderer || original != state.OriginalBodyMesh)
        {
            Restore();
            body = state.BodyRenderer;
            original = state.OriginalBodyMesh;
            originalShadows = body.shadowCastingMode;
        }
        VanillaArmsShown = vanillaArms;

        headless = MeshSurgery.GetOrCreateHeadlessMesh(original, body, state.HeadBone);
        headlessArmless = vanillaArms
            ? MeshSurgery.GetOrCreateHeadlessArmlessMesh(original, body, state.HeadBone, state.LeftArmBone, state.RightArmBone)
            : null;
        firstPersonCamera = state.GameplayCamera;
        HideActive = headless != null;

        // The body itself is drawn without a shadow, so its shadow never loses the head.
        body.shadowCastingMode = ShadowCastingMode.Off;
        UpdateShadowProxy();
    }

    public static void ApplyForCamera(Camera camera)
    {
        if (body == null || original == null)
            return;
        var mesh = original;
        if (camera == firstPersonCamera && HideActive)
            // Without an armless mesh the body's arms stay, rather than the head coming back.
            mesh = !VanillaArmsShown || headlessArmless == null ? headless : headlessArmless;
        if (body.sharedMesh != mesh)
            body.sharedMesh = mesh;
    }

    public static void RestoreAfterCamera(Camera camera)
    {
        if (body != null && original != null && body.sharedMesh != original)
            body.sharedMesh = original;
    }

    /// <summary>
    /// Puts the body's own mesh and shadow back and drops the proxy.
    /// </summary>
    public static void Restore()
    {
        if (body != null)
        {
            if (original != null)
                body.sharedMesh = original;
            body.shadowCastingMode = originalShadows;
        }
        if (shadowProxy != null)
            Object.Destroy(shadowProxy.gameObject);
        shadowProxy = null;
        body = null;
        original = null;
        headless = null;
        headlessArmless = null;
        firstPersonCamera = null;
        HideActive = false;
        VanillaArmsShown = true;
    }

    private static void UpdateShadowProxy()
    {
        if (shadowProxy == null)
        {
            var go = new GameObject("FPVBodyShadowProxy");
            go.transform.SetParent(body.transform.parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;
            shadowProxy = go.AddComponent<SkinnedMeshRenderer>();
            shadowProxy.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            shadowProxy.updateWhenOffscreen = true;
        }

        shadowProxy.sharedMesh = original;
        shadowProxy.bones = body.bones;
        shadowProxy.rootBone = body.rootBone;
        shadowProxy.sharedMaterials = body.sharedMaterials;
        shadowProxy.gameObject.layer = body.gameObject.layer;
        shadowProxy.enabled = body.enabled;
    }
}
