/*
 * Holds a mesh and its list of sediment faces, plus two debug-selection fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brivatia {
    public class SedimentMesh : MonoBehaviour {

        public Mesh mesh;
        
        public bool debugFace;
        public int debugFaceIndex;

        public List<SedimentFace> sedimentFaces;
    }
}
