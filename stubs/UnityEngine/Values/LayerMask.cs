// Stand-in for Unity's value types (part of the Unity stand-in, not the engine): UnityEngine.LayerMask, a 32-bit
// layer bit mask. Layer names are the project's, read from ProjectSettings/TagManager.asset beside the program
// (its "layers:" list, one "- Name" a line), else Unity's builtin ones; any other name is not a layer (-1).
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public struct LayerMask
    {
        int m_Mask;

        static string[] s_LayerNames;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            s_LayerNames ??= ReadLayerNames();
            return System.Array.IndexOf(s_LayerNames, layerName);
        }

        static string[] ReadLayerNames()
        {
            var path = Path.Combine(System.AppContext.BaseDirectory, "ProjectSettings", "TagManager.asset");
            if (!File.Exists(path))
            {
                return new[] { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
            }
            return File.ReadLines(path)
                .SkipWhile(line => line.Trim() != "layers:")
                .Skip(1)
                .TakeWhile(line => line.TrimStart().StartsWith("-"))
                .Select(line => line.Trim().TrimStart('-').Trim())
                .ToArray();
        }
    }
}
