/*
 * Records each frame whether the transform changed and draws the falloff region as two cubes;
 * SedimentEffector reads hasMoved and the size, blur and weight fields.
 */
using UnityEngine;

namespace Brivatia
{
    [ExecuteInEditMode]
    [DefaultExecutionOrder(100)]
    public class SedimentEffectorGeometry : MonoBehaviour
    {
        public float size = 0.5f;
        public float blur = 0.5f;
        public float weight = 1.0f;
        
        [HideInInspector]
        public bool hasMoved => _moved;
        /// <summary>
        /// Starts true so a new component counts as moved on its first check.
        /// </summary>
        bool _moved = true;

        void LateUpdate()
        {
            if (transform.hasChanged)
            {
                transform.hasChanged = false;
                _moved = true;
            }
            else
            {
                _moved = false;
            }
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.white;
            Gizmos.matrix = transform.localToWorldMatrix;

            // Inner and outer cubes have sides size minus and plus blur/2, e.g. 0.25 and 0.75 with
            // the defaults.
            Gizmos.DrawWireCube(Vector3.zero, Vector3.one * (size - blur / 2f));
            Gizmos.DrawWireCube(Vector3.zero, Vector3.one * (size + blur / 2f));
        }
    }
}
