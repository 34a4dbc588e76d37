// Stand-in for UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter (part of the Unity
// stand-in, not the engine): materials, per-material property blocks and the mesh; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        // Replaced, never changed in place, so that a cloned renderer does not share later changes.
        Material[] m_Materials = new Material[0];
        Dictionary<int, MaterialPropertyBlock> m_PropertyBlocks = new Dictionary<int, MaterialPropertyBlock>();
        // The copy made by the first read of material; a cloned renderer (whose m_Owner is the original) does not own it.
        Material m_Instance;
        Renderer m_Owner;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
            }
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                var materials = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                materials[0] = value;
                m_Materials = materials;
            }
        }

        // The first read gives the renderer its own copy of the shared material, as in Unity.
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                if (shared == null || (ReferenceEquals(m_Owner, this) && ReferenceEquals(shared, m_Instance))) return shared;
                var instance = Object.Instantiate(shared);
                instance.name = shared.name + " (Instance)";
                m_Instance = instance;
                m_Owner = this;
                sharedMaterial = instance;
                return instance;
            }
            set => sharedMaterial = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => StoreBlock(-1, properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => StoreBlock(materialIndex, properties);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => LoadBlock(materialIndex, properties);

        void StoreBlock(int index, MaterialPropertyBlock properties)
        {
            var blocks = new Dictionary<int, MaterialPropertyBlock>(m_PropertyBlocks);
            if (properties == null) blocks.Remove(index);
            else blocks[index] = MaterialPropertyBlock.Copy(properties);
            m_PropertyBlocks = blocks;
        }

        void LoadBlock(int index, MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_PropertyBlocks.TryGetValue(index, out var stored)) properties.CopyFrom(stored);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        // The copy made by the first read of mesh; a cloned filter (whose m_Owner is the original) does not own it.
        Mesh m_Instance;
        MeshFilter m_Owner;

        public Mesh sharedMesh { get; set; }

        // Gives the filter its own mesh on first read: a copy of the shared mesh, or a new one if there is none.
        public Mesh mesh
        {
            get
            {
                var shared = sharedMesh;
                if (shared != null && ReferenceEquals(m_Owner, this) && ReferenceEquals(shared, m_Instance)) return shared;
                Mesh instance;
                if (shared == null) instance = new Mesh();
                else
                {
                    instance = Object.Instantiate(shared);
                    instance.name = shared.name + " Instance";
                }
                m_Instance = instance;
                m_Owner = this;
                sharedMesh = instance;
                return instance;
            }
            set => sharedMesh = value;
        }
    }
}
