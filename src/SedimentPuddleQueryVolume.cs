/*
 * Registers a box, sphere or cylinder volume with EnvironmentalSedimentSystem as an asynchronous
 * puddle query and keeps the latest result delivered back. The system reads uniqueId, worldAabb,
 * queryInput and the result containers, all derived from the transform and the shape fields, and
 * calls OnAsyncQueryResult to replace result. The persistent result containers live from OnEnable
 * to OnDisable.
 */
using UnityEngine;
using Unity.Mathematics;

namespace Brivatia
{
    public class SedimentPuddleQueryVolume : MonoBehaviour, ISedimentPuddleAsyncQueryListener
    {
        public SedimentPuddle.QueryShape shape;

        public float3 extents = new float3(1.0f);
        public float radius = 1.0f;
        public float height = 2.0f;
        
        private SedimentPuddle.ShapeQueryJobResultContainers shapeQueryJobResultContainers;

        public float3 encodedExtents
        {
            get
            {
                // Sphere uses radius on every axis, and cylinder uses radius with half the height
                // vertically, e.g. radius 1 and height 2 give (1, 1, 1); Box and any other shape
                // use extents.
                switch (shape)
                {
                    case SedimentPuddle.QueryShape.Sphere:
                        return new float3(radius);
                    case SedimentPuddle.QueryShape.Cylinder:
                        return new float3(radius, height * 0.5f, radius);
                    default:
                        return extents;
                }
            }
        }

        
        
        public SedimentPuddle.ShapeQueryResult result { get; private set; }
        internal SedimentPuddle.ShapeQueryResult editor_result => result;
        
        static public readonly Color gizmoColor = new Color(0.78f, 0.1f, 0.85f);
        
        
        void OnEnable()
        {
            shapeQueryJobResultContainers = new SedimentPuddle.ShapeQueryJobResultContainers();
            // Containers are allocated before registration, so they already exist when the volume
            // is added.
            shapeQueryJobResultContainers.Allocate(Unity.Collections.Allocator.Persistent);
            EnvironmentalSedimentSystem.AddPuddleQuery(this);
        }

        void OnDisable()
        {
            // Unregistering first means the containers are disposed only after the volume has been
            // removed from the system.
            EnvironmentalSedimentSystem.RemovePuddleQuery(this);
            shapeQueryJobResultContainers.Dispose();
        }
        
        // ISedimentPuddleAsyncQueryListener       
        int ISedimentPuddleAsyncQueryListener.uniqueId => GetInstanceID();
        
        Bounds ISedimentPuddleAsyncQueryListener.worldAabb =>
            Bounding.LocalToWorldBounds(transform.localToWorldMatrix, new Bounds(Vector3.zero, encodedExtents * 2));
        
        /// <summary>
        /// Half-extents are scaled by lossyScale, e.g. (1, 1, 1) under scale (2, 1, 1) becomes (2,
        /// 1, 1); position and rotation come from the transform.
        /// </summary>
        public SedimentPuddle.ShapeQueryInput queryInput => new SedimentPuddle.ShapeQueryInput
        {
            shape = shape,
            centre = transform.position,
            extents = encodedExtents * transform.lossyScale,
            rotation = transform.rotation
        };
        
        SedimentPuddle.ShapeQueryJobResultContainers ISedimentPuddleAsyncQueryListener.resultContainers => shapeQueryJobResultContainers;

        void ISedimentPuddleAsyncQueryListener.OnAsyncQueryResult(SedimentPuddle.ShapeQueryResult queryResult)
        {
            result = queryResult;
        }

        void OnDrawGizmos()
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, 0.05f);

            switch (shape)
            {
                default:
                    break;
                case SedimentPuddle.QueryShape.Box:
                    Gizmos.DrawCube(Vector3.zero, extents * 2.0f);
                    break;
                
                case SedimentPuddle.QueryShape.Sphere:
                    Gizmos.DrawSphere(Vector3.zero, radius);
                    break;
                
                case SedimentPuddle.QueryShape.Cylinder:
                    // The built-in cylinder mesh is 2 units tall with a diameter of 1, so this
                    // scale gives a diameter of radius * 2 and a total height of height.
                    Gizmos.matrix *= Matrix4x4.Scale(new Vector3(radius * 2, height * 0.5f, radius * 2));
                    Gizmos.DrawMesh(Resources.GetBuiltinResource<Mesh>("New-Cylinder.fbx"));
                    break;
            }
        }
    }
}
