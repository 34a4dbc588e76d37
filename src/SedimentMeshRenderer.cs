/*
 * Drives one SedimentFaceRenderer per face of the attached SedimentMesh, in edit mode as well as
 * play mode. LateUpdate rebuilds the renderer list when the face count changes, then calls
 * PrepareDraw on each renderer with this object's matrix and a grid built from the inspector
 * fields. CameraBeginsRendering, handed to a CameraDrawCallback in OnEnable, then calls Draw on
 * each renderer. The execution order of 120 places its LateUpdate after scripts with lower order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Brivatia {
    // ReSharper disable once RequiredBaseTypesIsNotInherited
    [ExecuteInEditMode]
    [DefaultExecutionOrder(120)]
    public class SedimentMeshRenderer : MonoBehaviour {
        
        public SedimentMesh sedimentMesh;
        public SedimentEffector effector;
        public Transform gridTransform;
        public Material slatMaterial;
        public Material edgeMaterial;

        public float slatAngle = 30;
        public float slatAngleVariation = 30;

        [Range(0.0f, 1.0f)]
        public float slatSize = 0.15f;
        public float depthScale = 2f;
        public float miterMargin = 0.05f;
        
        [Tooltip("Increase X to cope with uv curvature along face, and Y to help with culling")]
        public Vector2Int slatSubdivisions = Vector2Int.one;
        [Tooltip("Increase X to cope with uv curvature along face, and Y to help with culling")]
        public Vector2Int edgeSubdivisions = Vector2Int.one;

        /// <summary>
        /// Hidden from the inspector; index i renders sedimentMesh.sedimentFaces[i].
        /// </summary>
        [HideInInspector]
        public List<SedimentFaceRenderer> sedimentRenderers;

        private CameraDrawCallback renderVisualsCallback;

        /// <summary>
        /// A new callback is created each time the component is enabled; OnDisable stops it.
        /// </summary>
        public void OnEnable() {
            renderVisualsCallback = new CameraDrawCallback(gameObject, CameraBeginsRendering);
        }

        public void LateUpdate() {
            // Throws on every LateUpdate while the mesh or its face list is missing or empty.
            if (sedimentMesh == null || sedimentMesh.sedimentFaces == null || sedimentMesh.sedimentFaces.Count == 0) {
                throw new Exception("Incomplete SedimentMesh component");
            }
            
            // Only the count is compared, so faces swapped in place keep their renderers. A count
            // change disposes all the old renderers and creates fresh ones, each with a new seed.
            if (sedimentRenderers == null || sedimentRenderers.Count != sedimentMesh.sedimentFaces.Count()) {
                DisposeSedimentRenderers();
                
                sedimentRenderers = new List<SedimentFaceRenderer>();
                for (var i = 0; i < sedimentMesh.sedimentFaces.Count(); i++) {
                    sedimentRenderers.Add(new SedimentFaceRenderer());
                }
            }

            // Expresses the grid transform in its parent's space by cancelling the parent's world
            // matrix; without a parent it stays in world space.
            var finalGridTransform = gridTransform.localToWorldMatrix;
            if (gridTransform.parent != null) {
                finalGridTransform = gridTransform.parent.worldToLocalMatrix * finalGridTransform;
            }
            
            var grid = new SedimentGrid {
                transform = finalGridTransform,
                slatAngle = slatAngle,
                slatAngleVariation = slatAngleVariation,
                slatSize = slatSize,
                depthScale = depthScale
            };

            for (var i = 0; i < sedimentMesh.sedimentFaces.Count(); i++) {
                // Every face gets the same object matrix, grid, effector and materials; only the
                // face differs.
                sedimentRenderers[i].PrepareDraw(transform.localToWorldMatrix, sedimentMesh.sedimentFaces[i], grid, miterMargin, effector, slatMaterial, edgeMaterial, slatSubdivisions.x, slatSubdivisions.y, edgeSubdivisions.x, edgeSubdivisions.y);
            }
        }
        
        /// <summary>
        /// Draw returns early for any renderer that cannot draw.
        /// </summary>
        private void CameraBeginsRendering(ScriptableRenderContext renderContext, Camera camera) {
            if (sedimentRenderers == null) {
                return;
            }

            for (var i = 0; i < sedimentRenderers.Count; i++) {
                sedimentRenderers[i].Draw();
            }
        }

        /// <summary>
        /// Nulling the list makes the next LateUpdate after re-enabling build fresh renderers.
        /// </summary>
        private void OnDisable() {
            renderVisualsCallback?.Stop();
            
            DisposeSedimentRenderers();
            sedimentRenderers = null;
        }
        
        /// <summary>
        /// Releases each renderer's buffers and native lists but leaves the list itself in place;
        /// callers replace it or set it to null.
        /// </summary>
        private void DisposeSedimentRenderers() {
            if (sedimentRenderers == null) {
                return;
            }
            
            foreach (var sedimentRenderer in sedimentRenderers) {
                sedimentRenderer.Dispose();
            }
        }

        /// <summary>
        /// Traces each face outline in green with Debug.DrawLine, in world space.
        /// </summary>
        private void OnDrawGizmosSelected() {
            if (sedimentMesh == null || sedimentMesh.sedimentFaces == null || sedimentMesh.sedimentFaces.Count == 0) {
                return;
            }

            var localTransform = transform.localToWorldMatrix;

            foreach (var sedimentFace in sedimentMesh.sedimentFaces) {
                var finalTransform = localTransform * sedimentFace.transform;
                
                for (var i = 0; i < sedimentFace.vertCount; i++) {
                    // Wrapping closes the outline: four vertices give 0–1, 1–2, 2–3 and 3–0.
                    var j = i + 1;
                    j %= sedimentFace.vertCount;
                    var a = finalTransform.MultiplyPoint(sedimentFace.verts[i]);
                    var b = finalTransform.MultiplyPoint(sedimentFace.verts[j]);
                    Debug.DrawLine(a,b, Color.green);
                }
            }
        }
    }
}
