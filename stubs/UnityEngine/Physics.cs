// Stands in for UnityEngine.Camera (perspective projection over the host's screen), Ray, RaycastHit, Bounds,
// Collider/BoxCollider and Physics.RaycastNonAlloc (a real ray test against the oriented boxes of enabled
// BoxColliders on active objects, with layer mask and maximum distance; no simulation), RectTransformUtility.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Projects between screen pixels and world space through the camera's transform, field of view
    /// and the screen's aspect ratio. Physics.RaycastNonAlloc walks Engine.objects, skipping
    /// destroyed, inactive and masked-out objects, and asks each enabled collider for its own hit
    /// distance. Only BoxCollider overrides that test, so other colliders are never hit.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int eventMask { get; set; } = -1;

        float TanHalf => Mathf.Sin(fieldOfView * Mathf.Deg2Rad / 2) / Mathf.Cos(fieldOfView * Mathf.Deg2Rad / 2);
        float Aspect => (float)Screen.width / Screen.height;

        /// <summary>From the near plane through the screen point (pixels, origin bottom left).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = 2 * pos.x / Screen.width - 1, ny = 2 * pos.y / Screen.height - 1;
            var dir = new Vector3(nx * TanHalf * Aspect, ny * TanHalf, 1);
            Quaternion rot = transform.rotation;
            return new Ray(transform.position + rot * (dir * nearClipPlane), rot * dir);
        }
        /// <summary>Screen pixels in x, y; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3((p.x / (p.z * TanHalf * Aspect) + 1) / 2 * Screen.width, (p.y / (p.z * TanHalf) + 1) / 2 * Screen.height, p.z);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        /// <summary>
        /// Unlike Unity, which normalizes a direction assigned here, this setter stores the vector
        /// as given; only the constructor normalizes.
        /// </summary>
        public Vector3 direction { get; set; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal virtual bool Raycast(Ray ray, float maxDistance, out float distance) { distance = 0; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>World axis-aligned box around the oriented box.</summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                for (int i = 0; i < 8; i++)
                {
                    var corner = transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
                    for (int a = 0; a < 3; a++) { min[a] = Math.Min(min[a], corner[a]); max[a] = Math.Max(max[a], corner[a]); }
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        // slab test in the box's own space; the ray parameter stays the world distance (affine map)
        internal override bool Raycast(Ray ray, float maxDistance, out float distance)
        {
            Vector3 o = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - center - o;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            distance = 0;
            for (int a = 0; a < 3; a++)
            {
                float half = Math.Abs(size[a]) / 2;
                if (Math.Abs(d[a]) < 1e-9f)
                {
                    if (o[a] < -half || o[a] > half) return false;
                    continue;
                }
                float t1 = (-half - o[a]) / d[a], t2 = (half - o[a]) / d[a];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            // a ray starting inside the box does not hit it, as in Unity
            if (tmin > tmax || tmin < 0 || tmin > maxDistance) return false;
            distance = tmin;
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            int n = 0;
            foreach (var go in Engine.objects)
            {
                if (n >= results.Length) break;
                if (go.destroyed || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                    if (c is Collider col && col.enabled && !col.destroyed && n < results.Length && col.Raycast(ray, maxDistance, out float dist))
                        results[n++] = new RaycastHit { collider = col, distance = dist, point = ray.origin + ray.direction * dist };
            }
            return n;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask);
    }
}
