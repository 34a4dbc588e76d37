/*
 * Stores settings only: a mesh renderer, a material and a separate-meshes flag.
 */
using UnityEngine;

namespace Brivatia {
    public class SedimentMeshBaker : MonoBehaviour {
        public SedimentMeshRenderer sedimentMeshRenderer;
        public Material material;
        public bool separateMeshes;
    }
}
