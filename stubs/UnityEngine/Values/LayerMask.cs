// Stand-in for Unity's value types (part of the Unity stand-in, not the engine): UnityEngine.LayerMask, a 32-bit
// layer bit mask. Layer names are Unity's builtin ones only; any other name is not a layer (-1).
namespace UnityEngine
{
    public struct LayerMask
    {
        int m_Mask;

        static readonly string[] s_BuiltinLayerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            return System.Array.IndexOf(s_BuiltinLayerNames, layerName);
        }
    }
}
