/*
 * Plain settings holder for a grid transform, slat angle, angle variation, slat size and depth
 * scale.
 */
using UnityEngine;

namespace Brivatia
{
    public class SedimentGrid
    {
        public Matrix4x4 transform; 
        public float slatAngle;
        public float slatAngleVariation;
        public float slatSize;
        public float depthScale;
    }
}
