using UnityEngine;

namespace Brivatia
{
    /// <summary>
    /// Marks an int field as a layer index, for the inspector to show it as a layer picker.
    /// </summary>
    public class LayerFieldAttribute : PropertyAttribute
    {
    }
}
