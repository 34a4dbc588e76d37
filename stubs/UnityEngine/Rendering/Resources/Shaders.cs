// Stand-in for UnityEngine.Shader, ComputeShader, Material and MaterialPropertyBlock (part of the Unity stand-in,
// not the engine). There is no GPU: compute shaders take their parameters and dispatch nothing. Property names get
// stable ids; materials and property blocks keep the values set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();

        Shader()
        {
        }

        // The same id for the same name, for the whole run.
        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out int id))
                {
                    id = s_PropertyIds.Count + 1;
                    s_PropertyIds.Add(name, id);
                }
                return id;
            }
        }

        // No shader sources exist here: every name gives a blank shader.
        public static Shader Find(string name) => new Shader { name = name };

        /// <summary>
        /// Global values are dropped here, because both setters have empty bodies. Unity keeps them
        /// and supplies them to every shader that declares the property.
        /// </summary>
        public static void SetGlobalFloat(string name, float value)
        {
        }

        public static void SetGlobalVector(string name, Vector4 value)
        {
        }
    }

    public sealed class ComputeShader : Object
    {
        Dictionary<string, int> m_Kernels = new Dictionary<string, int>();

        ComputeShader()
        {
        }

        // Kernels are numbered in the order their names are first asked for.
        public int FindKernel(string name)
        {
            // Any name is accepted and given the next index. Unity throws an ArgumentException for
            // a kernel the shader does not contain.
            if (!m_Kernels.TryGetValue(name, out int index))
            {
                index = m_Kernels.Count;
                m_Kernels.Add(name, index);
            }
            return index;
        }

        // The sources are not here, so every kernel reports 8 x 8 x 1 threads per group.
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            x = 8;
            y = 8;
            z = 1;
        }

        /// <summary>
        /// These setters store nothing, so parameters can't be read back and never reach a
        /// dispatch. Unity keeps them on the shader for later Dispatch calls.
        /// </summary>
        public void SetInt(string name, int val) { }
        public void SetInt(int nameID, int val) { }
        public void SetFloat(string name, float val) { }
        public void SetFloat(int nameID, float val) { }
        public void SetBool(string name, bool val) { }
        public void SetVector(string name, Vector4 val) { }
        public void SetVector(int nameID, Vector4 val) { }
        public void SetMatrix(string name, Matrix4x4 val) { }
        public void SetMatrix(int nameID, Matrix4x4 val) { }
        public void SetVectorArray(int nameID, Vector4[] values) { }
        public void SetMatrixArray(int nameID, Matrix4x4[] values) { }
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { }
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) { }

        // Binding a render texture creates it, as in Unity.
        public void SetTexture(int kernelIndex, string name, Texture texture) => SetTexture(kernelIndex, 0, texture);

        public void SetTexture(int kernelIndex, int nameID, Texture texture)
        {
            if (texture is RenderTexture renderTexture && renderTexture != null && !renderTexture.IsCreated()) renderTexture.Create();
        }

        /// <summary>
        /// No kernel runs here, so buffers and render textures bound to the shader keep their
        /// contents. Unity would run the kernel on the GPU and write to them.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
        }

        internal override Object CloneObject(Transform parent, bool worldPositionStays)
        {
            var clone = (ComputeShader)base.CloneObject(parent, worldPositionStays);
            clone.m_Kernels = new Dictionary<string, int>(m_Kernels);
            return clone;
        }
    }

    // Values are kept by property id; SetInt stores a float, as Unity does.
    public sealed class MaterialPropertyBlock
    {
        Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty => m_Values.Count == 0;

        public void Clear() => m_Values.Clear();

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => m_Values[nameID] = (float)value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = (Vector4)value;
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Values[nameID] = value;
        public void SetTexture(string name, Texture value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetBuffer(string name, ComputeBuffer value) => SetBuffer(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => m_Values[nameID] = value;
        public void SetVectorArray(int nameID, Vector4[] values) => m_Values[nameID] = (Vector4[])values.Clone();
        public void SetMatrixArray(int nameID, Matrix4x4[] values) => m_Values[nameID] = (Matrix4x4[])values.Clone();

        public float GetFloat(string name) => Get<float>(name);
        public int GetInt(string name) => (int)Get<float>(name);
        public Vector4 GetVector(string name) => Get<Vector4>(name);
        public Color GetColor(string name) => Get<Vector4>(name);
        public Matrix4x4 GetMatrix(string name) => Get<Matrix4x4>(name);
        public Texture GetTexture(string name) => Get<Texture>(name);

        T Get<T>(string name) => m_Values.TryGetValue(Shader.PropertyToID(name), out var value) && value is T t ? t : default;

        internal static MaterialPropertyBlock Copy(MaterialPropertyBlock source)
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(source);
            return copy;
        }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            foreach (var pair in source.m_Values) m_Values[pair.Key] = pair.Value;
        }
    }

    // Keeps the textures set on it; FindPass finds no pass, the shader being blank.
    public class Material : Object
    {
        Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();

        Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Textures = new Dictionary<int, Texture>(source.m_Textures);
        }

        public Shader shader { get; set; }

        public int FindPass(string passName) => -1;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(Shader.PropertyToID(name), out var t) ? t : null;

        internal override Object CloneObject(Transform parent, bool worldPositionStays)
        {
            var clone = (Material)base.CloneObject(parent, worldPositionStays);
            clone.m_Textures = new Dictionary<int, Texture>(m_Textures);
            return clone;
        }
    }
}
