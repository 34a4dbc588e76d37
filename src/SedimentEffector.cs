/*
 * Gathers up to six sediment geometry components into fixed-size arrays of inverse transforms and
 * size, blur and weight values, and rebuilds them only when something changes. LateUpdate asks
 * HasChanged, which returns early if any geometry reports movement. Otherwise it compares a hash
 * of each entry's id, enabled state and parameters with the previous hash. Execution order 110,
 * after the geometry components at 100, lets this component see their movement flags for the
 * current frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brivatia
{
    [ExecuteInEditMode]
    [DefaultExecutionOrder(110)]
    public class SedimentEffector : MonoBehaviour
    {
        public float spin = 45.0f;
        public Vector3 slide = Vector3.zero;
        
        public float explode = 0.0f;
        
        public float shrink = 0.0f;
        
        [Range(0.0f, 1.0f)]
        public float volume = 1.0f;
        
        public SedimentEffectorBlending blending;
        
        [Range(0.0f, 1.0f)]
        public float wobbleAmplitude = 0.0f;
        public float wobbleFrequency = 10.0f;
        
        public float wobbleSpeed = 5.0f;
        
        [Range(0.0f, 1.0f)]
        public float quantizeHardness = 0.0f;
        public float quantizeSteps = 10.0f;

        public List<SedimentEffectorGeometry> geometry;

        const int MAX_GEO = 6;

        /// <summary>
        /// Holds five floats for each of MAX_GEO entries; the results of Add are ignored, so
        /// entries beyond that capacity don't affect the hash.
        /// </summary>
        readonly HashState hashState = new HashState(MAX_GEO * 5);

        [HideInInspector]
        public Matrix4x4[] transforms;
        [HideInInspector]
        public float[] sizes;
        [HideInInspector]
        public float[] blurs;
        [HideInInspector]
        public float[] weights;
        [HideInInspector]
        public Vector4[] props;
        [HideInInspector]
        public int count = 0;

        uint? hashValue;

        void Start()
        {
            UpdateGeometry();
        }

        void LateUpdate()
        {
            if (HasChanged())
            {
                UpdateGeometry();
            }
        }

        void UpdateGeometry()
        {
            count = 0;
            transforms = new Matrix4x4[MAX_GEO];
            sizes = new float[MAX_GEO];
            blurs = new float[MAX_GEO];
            weights = new float[MAX_GEO];
            props = new Vector4[MAX_GEO];

            var geoCount = geometry.Count;

            for (int i=0; i<MAX_GEO; i++)
            {
                // Active entries are packed to the front in list order, so count ends as the
                // number of active entries and index count need not match the list index; list
                // entries past MAX_GEO are ignored.
                if (i < geoCount && geometry[i] != null && geometry[i].isActiveAndEnabled)
                {
                    transforms[count] = geometry[i].transform.worldToLocalMatrix;
                    sizes[count] = geometry[i].size;
                    blurs[count] = geometry[i].blur;
                    weights[count] = geometry[i].weight;
                    props[count] = new Vector4(geometry[i].size, geometry[i].blur, geometry[i].weight, 0);
                    count++;
                }
                else
                {
                    transforms[i] = Matrix4x4.identity;
                    sizes[i] = 0;
                    blurs[i] = 0;
                    weights[i] = 0;
                    props[count] = Vector4.zero;
                }
            }
        }

        bool HasChanged()
        {
            hashState.Reset();

            foreach (var geo in geometry)
            {
                if (geo == null)
                {
                    continue;
                }

                // A move returns true before the hash is updated, so the stored hash is refreshed
                // on the first later frame without movement.
                if (geo.hasMoved)
                {
                    return true;
                }

                hashState.Add(geo.GetInstanceID());
                hashState.Add(geo.isActiveAndEnabled ? 1 : 0);
                hashState.Add(geo.size);
                hashState.Add(geo.blur);
                hashState.Add(geo.weight);
            }

            var hash = hashState.ComputeHash();
            // With no stored hash yet, the first check reports a change.
            if (!hashValue.HasValue || hashValue.Value != hash)
            {
                hashValue = hash;
                return true;
            }

            return false;
        }
    }
}
