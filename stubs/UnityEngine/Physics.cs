// Stand-in for the Unity engine's physics queries (UnityEngine.PhysicsModule): a ray is tested
// against the enabled box colliders on active objects (axis-aligned in world space) whose layer
// is in the mask, and the nearest hit is returned.
namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 originValue;
        private Vector3 directionValue;

        public Ray(Vector3 origin, Vector3 direction)
        {
            originValue = origin;
            directionValue = direction.normalized;
        }

        public Vector3 origin => originValue;
        public Vector3 direction => directionValue;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Collider collider in go.GetComponents<Collider>())
                {
                    if (!collider.enabled || !Intersect(ray, collider.bounds, out float distance) || distance > maxDistance) continue;
                    if (found && distance >= hitInfo.distance) continue;
                    hitInfo = new RaycastHit { collider = collider, distance = distance };
                    found = true;
                }
            }

            return found;
        }

        // Slab test; a ray that starts inside the box does not hit it, as in the engine.
        private static bool Intersect(Ray ray, Bounds box, out float distance)
        {
            distance = 0f;
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float origin = ray.origin[axis];
                float direction = ray.direction[axis];
                float min = box.min[axis];
                float max = box.max[axis];
                if (System.Math.Abs(direction) < 1e-8f)
                {
                    if (origin < min || origin > max) return false;
                    continue;
                }

                float t1 = (min - origin) / direction;
                float t2 = (max - origin) / direction;
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = System.Math.Max(near, t1);
                far = System.Math.Min(far, t2);
                if (near > far) return false;
            }

            if (near < 0f) return false;
            distance = near;
            return true;
        }
    }
}
