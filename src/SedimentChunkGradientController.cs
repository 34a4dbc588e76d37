/*
 * Raises the static OnGradientChanged event on Start, on inspector validation and whenever its
 * TransformChanged callback runs, in edit mode too, so listeners can reread
 * gradientEndPointOffset, which is hidden and defaults to 5 units up.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
namespace Brivatia
{
    [ExecuteAlways]
    [RequireComponent(typeof(TransformChangeDetector))]
    public class SedimentChunkGradientController : MonoBehaviour, ITransformChangeListener
    {
        public static event Action<SedimentChunkGradientController> OnGradientChanged;
        
        [HideInInspector]
        public Vector3 gradientEndPointOffset = new Vector3(0, 5, 0);
        
        private void Start()
        {
            OnValidate();
        }

        public void OnValidate()
        {
            OnGradientChanged?.Invoke(this);
        }
        
        void ITransformChangeListener.TransformChanged()
        {
            OnValidate();
        }
    }
}
