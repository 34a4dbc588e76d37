// Stand-in for UnityEngine.Collider, BoxCollider and MeshCollider (part of the Unity stand-in, not the engine):
// colliders are plain components whose shapes the stand-in's Physics raycasts test directly.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        // Colliders by instance id, so that a blittable RaycastHit can name its collider as Unity does.
        static readonly Dictionary<int, Collider> s_ById = new Dictionary<int, Collider>();

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The world-space axis-aligned box around the shape; empty when the collider is off.
        public Bounds bounds
        {
            get
            {
                var shape = ColliderShape.Of(this);
                return shape == null ? new Bounds() : shape.worldBounds;
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var shape = isLive && enabled ? ColliderShape.Of(this) : null;
            return shape != null && shape.Raycast(ray.origin, ray.direction, maxDistance, ref hitInfo);
        }

        internal static void Register(Collider collider)
        {
            lock (s_ById)
            {
                s_ById[collider.GetInstanceID()] = collider;
            }
        }

        internal static Collider FindById(int instanceId)
        {
            lock (s_ById)
            {
                return instanceId != 0 && s_ById.TryGetValue(instanceId, out var collider) ? collider : null;
            }
        }

        internal override void DestroyNow()
        {
            lock (s_ById)
            {
                s_ById.Remove(GetInstanceID());
            }
            base.DestroyNow();
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    [Flags]
    public enum MeshColliderCookingOptions
    {
        None = 0,
        CookForFasterSimulation = 2,
        EnableMeshCleaning = 4,
        WeldColocatedVertices = 8,
        UseFastMidphase = 16
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        public MeshColliderCookingOptions cookingOptions { get; set; } =
            MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning |
            MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
    }
}
