/*
 * Each frame, in edit mode too, a set hasChanged flag is cleared and then every
 * ITransformChangeListener on this GameObject gets TransformChanged.
 */
using UnityEngine;

namespace Brivatia
{
    [ExecuteAlways]
    public class TransformChangeDetector : MonoBehaviour
    {
        private void Update()
        {
            if (!transform.hasChanged)
            {
                return;
            }

            transform.hasChanged = false;

            foreach (var listener in GetComponents<ITransformChangeListener>())
            {
                listener.TransformChanged();
            }
        }
    }
}
