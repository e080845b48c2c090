// Stand-in for the Unity engine's renderers, materials, cameras and lights
// (UnityEngine.CoreModule) and the render pipeline's camera events (UnityEngine.Rendering).
// Nothing is drawn: renderers keep the flags that are written to them, and a host renders a list
// of cameras by raising the pipeline's events in the engine's order.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Object = 1,
        ForceNoMotion,
    }

    public enum SkinWeights
    {
        OneBone = 1,
        TwoBones = 2,
        FourBones = 4,
    }

    public static class QualitySettings
    {
        public static SkinWeights skinWeights { get; } = SkinWeights.FourBones;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Ids.Count + 1;
                    Ids[name] = id;
                }

                return id;
            }
        }

        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public Material(Shader shader)
        {
        }

        public Material(Material source)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        // The stand-in's shaders declare whatever properties have been set on the material.
        public bool HasProperty(int id) => floats.ContainsKey(id);
        public float GetFloat(int id) => floats.TryGetValue(id, out float value) ? value : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int id, int value) => floats[id] = value;

        public void CopyPropertiesFromMaterial(Material source)
        {
            floats.Clear();
            foreach (KeyValuePair<int, float> pair in source.floats) floats[pair.Key] = pair.Value;
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        private MotionVectorGenerationMode motionVectors = MotionVectorGenerationMode.Object;
        public MotionVectorGenerationMode motionVectorGenerationMode { set => motionVectors = value; }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> into)
        {
            into.Clear();
            into.AddRange(materials);
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? WorldBounds(filter.sharedMesh.bounds, transform) : base.bounds;
            }
        }

        internal static Bounds WorldBounds(Bounds local, Transform at)
        {
            var result = new Bounds(at.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                result.Encapsulate(at.TransformPoint(corner));
            }

            return result;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneArray = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])boneArray.Clone();
            set => boneArray = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
        }

        // The mesh's own bounds about the root bone, as imported; updateWhenOffscreen makes the
        // engine recompute them from the skinned pose instead.
        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return base.bounds;
                return MeshRenderer.WorldBounds(sharedMesh.bounds, rootBone != null ? rootBone : transform);
            }
        }
    }

    public class LineRenderer : Renderer
    {
    }

    public class ParticleSystem : Component
    {
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        // No prop or cosmetic here has levels of detail, and nothing picks a level by distance.
        public LOD[] GetLODs() => Array.Empty<LOD>();
        public void ForceLOD(int index) { }
    }

    public class Light : Behaviour
    {
        public int cullingMask { get; set; } = -1;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool orthographic { get; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        ShadowsOnly = 3,
    }

    public enum LightProbeUsage
    {
        BlendProbes = 1,
    }

    public enum ReflectionProbeUsage
    {
        BlendProbes = 1,
    }

    public enum CompareFunction
    {
        Always = 8,
    }

    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;

        // Stand-in only: what the pipeline does for one frame's cameras, with no drawing.
        public static void Render(List<Camera> cameras)
        {
            var context = new ScriptableRenderContext();
            beginContextRendering?.Invoke(context, cameras);
            foreach (Camera camera in cameras)
            {
                beginCameraRendering?.Invoke(context, camera);
                endCameraRendering?.Invoke(context, camera);
            }

            endContextRendering?.Invoke(context, cameras);
        }
    }
}
