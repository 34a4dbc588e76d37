// Stand-in for UnityEngine.Physics, RaycastHit and RaycastCommand (part of the Unity stand-in, not the engine):
// rays are tested on the spot against the live, enabled BoxColliders and MeshColliders of the scene.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            // Shapes are rebuilt from the current transforms at every cast, so a collider moved
            // earlier in the frame is already seen, while in Unity, with autoSyncTransforms off,
            // it is not seen until transforms are synced.
            return ColliderShape.RaycastClosest(ColliderShape.Scene(), origin, direction, maxDistance, layerMask, out hitInfo);
        }

        // Cooking is not needed here: mesh colliders read their sharedMesh when a ray is cast.
        public static void BakeMesh(int meshID, bool convex)
        {
        }
    }

    // Blittable, as in Unity: the collider is kept as its instance id and looked up when asked for.
    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal Vector3 m_Barycentric;
        internal float m_Distance;
        internal int m_FaceID;
        internal int m_Collider;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Vector3 barycentricCoordinate { get => m_Barycentric; set => m_Barycentric = value; }
        public int colliderInstanceID => m_Collider;
        public Collider collider => Collider.FindById(m_Collider);
        /// <summary>
        /// Always the collider's own transform, while Unity gives the attached Rigidbody's
        /// transform when the collider has one.
        /// </summary>
        public Transform transform => collider == null ? null : collider.transform;
        public int triangleIndex => collider is MeshCollider ? m_FaceID : -1;
    }

    public struct RaycastCommand
    {
        public RaycastCommand(Vector3 from, Vector3 direction, float distance = float.MaxValue,
            int layerMask = Physics.DefaultRaycastLayers, int maxHits = 1)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
            this.maxHits = maxHits;
        }

        public Vector3 from { get; set; }
        public Vector3 direction { get; set; }
        public float distance { get; set; }
        public int layerMask { get; set; }
        public int maxHits { get; set; }

        // Runs every command at once: results[i] is the closest hit of commands[i], or a default
        // RaycastHit (collider null, distance 0) where the ray hits nothing.
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results,
            int minCommandsPerJob, JobHandle dependsOn = default)
        {
            // Runs synchronously, waiting on dependsOn first, and returns a default handle, while
            // Unity schedules a job whose results are ready only once that handle completes;
            // minCommandsPerJob is ignored.
            dependsOn.Complete();
            var shapes = ColliderShape.Scene();
            for (int i = 0; i < commands.Length && i < results.Length; i++)
            {
                var command = commands[i];
                // maxHits is ignored, so each command gets exactly one result at index i, while
                // Unity writes up to maxHits hits per command into the slots starting at i *
                // maxHits.
                ColliderShape.RaycastClosest(shapes, command.from, command.direction, command.distance, command.layerMask, out var hit);
                results[i] = hit;
            }
            return default;
        }
    }

    // A collider's shape in world space, taken when rays are cast.
    internal abstract class ColliderShape
    {
        internal Collider collider;
        internal int instanceId;
        internal int layer;
        internal Bounds worldBounds;

        internal static ColliderShape Of(Collider collider)
        {
            ColliderShape shape = null;
            if (collider is BoxCollider box)
            {
                shape = BoxShape.Create(box);
            }
            else if (collider is MeshCollider meshCollider && meshCollider.sharedMesh != null)
            {
                shape = MeshShape.Create(meshCollider);
            }
            if (shape == null)
            {
                return null;
            }
            shape.collider = collider;
            shape.instanceId = collider.GetInstanceID();
            shape.layer = collider.gameObject.layer;
            Collider.Register(collider);
            return shape;
        }

        internal static List<ColliderShape> Scene()
        {
            var shapes = new List<ColliderShape>();
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                var shape = collider.enabled ? Of(collider) : null;
                if (shape != null)
                {
                    shapes.Add(shape);
                }
            }
            return shapes;
        }

        internal static bool RaycastClosest(List<ColliderShape> shapes, Vector3 origin, Vector3 direction, float maxDistance,
            int layerMask, out RaycastHit hitInfo)
        {
            hitInfo = default;
            direction = Unit(direction);
            if (direction.sqrMagnitude == 0f || !(maxDistance > 0f))
            {
                return false;
            }
            bool found = false;
            float closest = maxDistance;
            foreach (var shape in shapes)
            {
                if ((layerMask & (1 << shape.layer)) == 0)
                {
                    continue;
                }
                var hit = default(RaycastHit);
                if (shape.Raycast(origin, direction, closest, ref hit))
                {
                    found = true;
                    closest = hit.m_Distance;
                    hitInfo = hit;
                }
            }
            return found;
        }

        // Tests a ray of unit direction against the shape; fills hit for the closest hit within maxDistance.
        internal bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, ref RaycastHit hit)
        {
            direction = Unit(direction);
            if (direction.sqrMagnitude == 0f || !(maxDistance >= 0f))
            {
                return false;
            }
            if (!SlabTest(origin, direction, worldBounds.min, worldBounds.max, out float enter, out float exit, out _, out _)
                || exit < 0f || enter > maxDistance)
            {
                return false;
            }
            if (!RaycastShape(origin, direction, maxDistance, ref hit))
            {
                return false;
            }
            hit.m_Collider = instanceId;
            return true;
        }

        protected abstract bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, ref RaycastHit hit);

        // Ray against an axis-aligned box: the entry and exit parameters and the axis (and side) of entry.
        protected static bool SlabTest(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max,
            out float enter, out float exit, out int enterAxis, out float enterSide)
        {
            enter = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            enterAxis = -1;
            enterSide = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Axis(origin, axis), d = Axis(direction, axis), lo = Axis(min, axis), hi = Axis(max, axis);
                if (Math.Abs(d) < 1e-12f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                float side = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    side = 1f;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = axis;
                    enterSide = side;
                }
                exit = Math.Min(exit, t2);
                if (enter > exit)
                {
                    return false;
                }
            }
            return true;
        }

        static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        // Normalises without Vector3.normalized's small-length cut-off; only a zero vector stays zero.
        protected static Vector3 Unit(Vector3 v)
        {
            double length = Math.Sqrt((double)v.x * v.x + (double)v.y * v.y + (double)v.z * v.z);
            return length > 0.0 ? new Vector3((float)(v.x / length), (float)(v.y / length), (float)(v.z / length)) : Vector3.zero;
        }

        protected static Bounds BoundsOf(IEnumerable<Vector3> points)
        {
            var min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            foreach (var p in points)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            var bounds = new Bounds();
            bounds.SetMinMax(min, max);
            return bounds;
        }
    }

    // An oriented box: the ray is taken into the box's local space (lossy scale included) and slab-tested there.
    internal sealed class BoxShape : ColliderShape
    {
        Matrix4x4 m_WorldToLocal;
        Vector3 m_Min;
        Vector3 m_Max;

        internal static BoxShape Create(BoxCollider box)
        {
            var localToWorld = box.transform.localToWorldMatrix;
            var half = new Vector3(Math.Abs(box.size.x), Math.Abs(box.size.y), Math.Abs(box.size.z)) * 0.5f;
            var shape = new BoxShape { m_WorldToLocal = localToWorld.inverse, m_Min = box.center - half, m_Max = box.center + half };
            if (float.IsNaN(shape.m_WorldToLocal.m00) || float.IsInfinity(shape.m_WorldToLocal.m00))
            {
                return null;
            }
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? shape.m_Min.x : shape.m_Max.x, (i & 2) == 0 ? shape.m_Min.y : shape.m_Max.y,
                    (i & 4) == 0 ? shape.m_Min.z : shape.m_Max.z);
                corners.Add(localToWorld.MultiplyPoint3x4(corner));
            }
            shape.worldBounds = BoundsOf(corners);
            return shape;
        }

        protected override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, ref RaycastHit hit)
        {
            // With the local direction left unnormalised, local and world ray parameters are the same distance.
            var localOrigin = m_WorldToLocal.MultiplyPoint3x4(origin);
            var localDirection = m_WorldToLocal.MultiplyVector(direction);
            if (!SlabTest(localOrigin, localDirection, m_Min, m_Max, out float enter, out float exit, out int axis, out float side)
                || axis < 0 || enter < 0f || enter > maxDistance)
            {
                // A ray starting inside the box does not hit it, as in Unity.
                return false;
            }
            var normal = new Vector3(m_WorldToLocal[axis, 0], m_WorldToLocal[axis, 1], m_WorldToLocal[axis, 2]) * side;
            hit.m_Point = origin + direction * enter;
            hit.m_Normal = Unit(normal);
            hit.m_Distance = enter;
            hit.m_FaceID = 0;
            return true;
        }
    }

    // A mesh: every triangle of sharedMesh in world space. As Unity's queriesHitBackfaces is off by default,
    // only triangles facing the ray (cross(b - a, c - a) against its direction) are hit.
    internal sealed class MeshShape : ColliderShape
    {
        Vector3[] m_Vertices;
        int[] m_Triangles;

        internal static MeshShape Create(MeshCollider meshCollider)
        {
            var localToWorld = meshCollider.transform.localToWorldMatrix;
            var vertices = meshCollider.sharedMesh.vertices;
            var triangles = meshCollider.sharedMesh.triangles;
            if (vertices == null || triangles == null || triangles.Length < 3 || vertices.Length == 0)
            {
                return null;
            }
            var world = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                world[i] = localToWorld.MultiplyPoint3x4(vertices[i]);
            }
            return new MeshShape { m_Vertices = world, m_Triangles = triangles, worldBounds = BoundsOf(world) };
        }

        /// <summary>
        /// convex is not read, so the mesh's own triangles are tested, while Unity hits a convex
        /// MeshCollider on the convex hull of its mesh.
        /// </summary>
        protected override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, ref RaycastHit hit)
        {
            bool found = false;
            float closest = maxDistance;
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                var a = m_Vertices[m_Triangles[i]];
                var b = m_Vertices[m_Triangles[i + 1]];
                var c = m_Vertices[m_Triangles[i + 2]];
                var ab = b - a;
                var ac = c - a;
                var faceNormal = Vector3.Cross(ab, ac);
                if (Vector3.Dot(faceNormal, direction) >= 0f)
                {
                    continue;
                }
                var p = Vector3.Cross(direction, ac);
                float determinant = Vector3.Dot(ab, p);
                if (Math.Abs(determinant) < 1e-20f)
                {
                    continue;
                }
                float inverse = 1f / determinant;
                var s = origin - a;
                float u = Vector3.Dot(s, p) * inverse;
                if (u < 0f || u > 1f)
                {
                    continue;
                }
                var q = Vector3.Cross(s, ab);
                float v = Vector3.Dot(direction, q) * inverse;
                if (v < 0f || u + v > 1f)
                {
                    continue;
                }
                float t = Vector3.Dot(ac, q) * inverse;
                if (t < 0f || t > closest)
                {
                    continue;
                }
                found = true;
                closest = t;
                hit.m_Point = origin + direction * t;
                hit.m_Normal = Unit(faceNormal);
                hit.m_Distance = t;
                hit.m_FaceID = i / 3;
                hit.m_Barycentric = new Vector3(1f - u - v, u, v);
            }
            return found;
        }
    }
}
