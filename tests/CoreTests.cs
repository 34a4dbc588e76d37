/*
 * Checks the general helpers around the sediment code, from filters and hashing to spotlight maths
 * and collider ownership, mostly against hand-worked values. Tests that need the frame loop call
 * Play and step with Frames; value-only tests run without it. The static event test subscribes
 * before its try block and unsubscribes in finally, so a failed assertion leaves no handler
 * behind.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class CoreTests : SceneTest
    {
        [Fact]
        public void KalmanFiltersSmoothNoiseTowardTheSteadyValue()
        {
            var filter = new KalmanFilterFloat();
            var filter3 = new KalmanFilterVector3();
            float value = 0f;
            Vector3 value3 = Vector3.zero;
            for (int i = 0; i < 200; i++)
            {
                // The input alternates 4 and 6, whose mean is 5; after 200 samples the estimate
                // must lie within 0.1 of it.
                value = filter.Update(i % 2 == 0 ? 4f : 6f);
                // Only y alternates, between 1 and 3, so the vector estimate must settle within
                // 0.05 of (1, 2, -1).
                value3 = filter3.Update(new Vector3(1f, i % 2 == 0 ? 1f : 3f, -1f));
            }
            Assert.InRange(value, 4.9f, 5.1f);
            Assert.InRange(Vector3.Distance(value3, new Vector3(1f, 2f, -1f)), 0f, 0.05f);

            // A list given newest first with true must give the same estimate as the same samples
            // given oldest first without it.
            float newestFirst = new KalmanFilterFloat().Update(new List<float> { 3f, 2f, 1f }, true);
            Assert.Equal(new KalmanFilterFloat().Update(new List<float> { 1f, 2f, 3f }), newestFirst);
        }

        [Fact]
        public void SmoothVelocityFollowsAMovingObject()
        {
            Play();
            var mover = new GameObject("Mover").AddComponent<SmoothVelocity>();
            for (int i = 0; i < 60; i++)
            {
                Frames(1);
                // The object moves 0.1 along z after each frame.
                mover.transform.position += new Vector3(0f, 0f, 0.1f);
            }
            // The range near 3 matches 0.1 per frame if each step is about 1/30 s; the direction
            // must equal forward to within 1e-3.
            Assert.InRange(mover.speed, 2.8f, 3.05f);
            Assert.InRange(Vector3.Distance(mover.direction, Vector3.forward), 0f, 1e-3f);
        }

        [Fact]
        public void HashStateHashesTheValuesAdded()
        {
            uint Hash(float a, Vector3 b)
            {
                // A capacity of 4 is filled by one float plus a Vector3's three components, so the
                // fifth value is refused with false.
                var state = new HashState(4);
                Assert.True(state.Add(a) && state.Add(b));
                Assert.False(state.Add(0f));
                return state.ComputeHash();
            }
            // Equal inputs give equal hashes, and changing the float or a single vector component
            // changes the hash.
            Assert.Equal(Hash(1f, Vector3.one), Hash(1f, Vector3.one));
            Assert.NotEqual(Hash(1f, Vector3.one), Hash(2f, Vector3.one));
            Assert.NotEqual(Hash(1f, Vector3.one), Hash(1f, new Vector3(1f, 1f, 0.5f)));
        }

        [Fact]
        public void SedimentPackingPacksCardinals()
        {
            // (1, 0, -1) and the nearby (0.9, 0.2, -0.8) pack to the same code 6, so inputs are
            // snapped to a cardinal before packing.
            Assert.Equal(6u, SedimentPacking.PackCardinalToUint(new float3(1f, 0f, -1f)));
            Assert.Equal(6f, SedimentPacking.PackCardinalToFloat(new float3(0.9f, 0.2f, -0.8f)));
            // The basis packs into three 6-bit fields, the first in the lowest bits, and the whole
            // value is returned as a float.
            Assert.Equal(22f + (25 << 6) + (37 << 12), SedimentPacking.PackCardinalBasisToFloat(new float3x3 { c0 = new float3(1f, 0f, 0f), c1 = new float3(0f, 1f, 0f), c2 = new float3(0f, 0f, 1f) }));
        }

        [Fact]
        public void BrivatiaUtilsNamesProperties()
        {
            var component = new GameObject("Named").AddComponent<SmoothVelocity>();
            // Constraint data names get the prefix "m_Data.".
            Assert.Equal("m_Data.weight", BrivatiaUtils.ConstructConstraintDataPropertyName("weight"));
            // Custom names join the transform's instance ID, the component's full type name and
            // the property name with '/'.
            Assert.Equal(component.transform.GetInstanceID() + "/Brivatia.SmoothVelocity/speed", BrivatiaUtils.ConstructCustomPropertyName(component, "speed"));
        }

        /// <summary>
        /// ExecuteAlways lets Update run in the case where Play is never called.
        /// </summary>
        [ExecuteAlways]
        class DestroyOnUpdate : MonoBehaviour
        {
            public GameObject target;
            public bool goneAtOnce;

            void Update()
            {
                SedimentUtil.DestroyObjectAppropriately(target);
                // Records whether the target already compares equal to null straight after the
                // call, within the same Update.
                goneAtOnce = target == null;
            }
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void DestroyObjectAppropriatelyDefersOnlyInPlayMode(bool playing, bool goneAtOnce)
        {
            if (playing) Play();
            var destroyer = new GameObject("Destroyer").AddComponent<DestroyOnUpdate>();
            destroyer.target = new GameObject("Target");
            Frames(1);
            // Outside play mode the object is gone at once; in play mode the destruction is
            // deferred.
            Assert.Equal(goneAtOnce, destroyer.goneAtOnce);
            // Either way, Unity's overloaded == reports the target destroyed once the frame is
            // over.
            Assert.True(destroyer.target == null);
        }

        [Fact]
        public void CastSpotlightIsInLocalSpaceAndFallsOffToItsRange()
        {
            var t = new GameObject("Sediment").transform;
            t.position = new Vector3(1f, 0f, 0f);
            t.rotation = Quaternion.Euler(0f, 90f, 0f);
            // The transform sits at (1, 0, 0), turned 90 degrees about y. The world light at (1,
            // 0, 1) is 1 along world z from it, which the inverse turn maps to local (-1, 0, 0);
            // world x maps to local z.
            var info = SedimentCastSpotlightUtil.LocalSpaceSpotlightInfo(t, new float3(1f, 0f, 1f), new float3(1f, 0f, 0f), 4f, 60f);
            Assert.True(math.distance(info.lightOrigin, new float3(-1f, 0f, 0f)) < 1e-5f);
            Assert.True(math.distance(info.lightDirection, new float3(0f, 0f, 1f)) < 1e-5f);
            // The 60 degree spot angle is the full cone: the stored cosine is that of the 30
            // degree half angle.
            Assert.Equal(math.cos(math.radians(30f)), info.spotHalfAngleCosineSpace, 5);

            // The falloff is 1 at the light, 0 at the 4 m range, and stays 0 at 9 m.
            Assert.Equal(1f, SedimentCastSpotlightUtil.CalculateLimitedInverseSquareFalloff(info, info.lightOrigin), 5);
            Assert.Equal(0f, SedimentCastSpotlightUtil.CalculateLimitedInverseSquareFalloff(info, info.lightOrigin + new float3(0f, 0f, 4f)), 5);
            Assert.Equal(0f, SedimentCastSpotlightUtil.CalculateLimitedInverseSquareFalloff(info, info.lightOrigin + new float3(0f, 0f, 9f)));
        }

        [Fact]
        public void EffectorPacksItsActiveGeometries()
        {
            Play();
            var geos = new List<SedimentEffectorGeometry>();
            for (int i = 1; i <= 3; i++)
            {
                var geo = new GameObject("Geometry").AddComponent<SedimentEffectorGeometry>();
                geo.transform.position = new Vector3(i, 0f, 0f);
                // Geometry i sits at x = i with size i.
                geo.size = i;
                geos.Add(geo);
            }
            geos.Add(null); // an unassigned slot is passed over
            var go = new GameObject("Effector");
            go.SetActive(false);
            var effector = go.AddComponent<SedimentEffector>();
            effector.geometry = geos;
            // The list is assigned while inactive, so it is in place before the effector is
            // enabled.
            go.SetActive(true);
            Frames(2);
            // Three active geometries; the null slot is not counted.
            Assert.Equal(3, effector.count);

            geos[1].gameObject.SetActive(false);
            Frames(1);
            // Disabling the second leaves two, and the third geometry moves down to index 1 in
            // both the transforms and the props.
            Assert.Equal(2, effector.count);
            Assert.Equal(geos[2].transform.worldToLocalMatrix, effector.transforms[1]);
            // x carries size 3 and z the weight, 1 by default; the test expects y to be 0.5 and w
            // to be 0.
            Assert.Equal(new Vector4(3f, 0.5f, 1f, 0f), effector.props[1]);

            // A move alone must refresh the stored matrix.
            geos[2].transform.position = Vector3.up;
            Frames(1);
            Assert.Equal(geos[2].transform.worldToLocalMatrix, effector.transforms[1]);

            geos[2].weight = 0.25f; // a weight alone changed
            Frames(1);
            // Only z follows the new weight.
            Assert.Equal(new Vector4(3f, 0.5f, 0.25f, 0f), effector.props[1]);
        }

        [Fact]
        public void MovedTransformReachesTheGradientController()
        {
            var controller = new GameObject("Gradient").AddComponent<SedimentChunkGradientController>();
            int changes = 0;
            // Only events from this controller are counted, because the event is static and
            // shared.
            Action<SedimentChunkGradientController> count = c => changes += c == controller ? 1 : 0;
            SedimentChunkGradientController.OnGradientChanged += count;
            try
            {
                Play();
                Frames(2);
                // The count is reset after the start-up frames, so only later changes are seen.
                changes = 0;
                Frames(1);
                // A frame without movement must raise nothing.
                Assert.Equal(0, changes);
                controller.transform.position = Vector3.up;
                Frames(1);
                Assert.Equal(1, changes);
                // One move raises exactly one event, and the transform's hasChanged flag is false
                // again afterwards.
                Assert.False(controller.transform.hasChanged);
            }
            finally
            {
                SedimentChunkGradientController.OnGradientChanged -= count;
            }
        }

        [Fact]
        public void CollidersAreKnownByTheirParent()
        {
            Collider Child(GameObject parent)
            {
                var collider = new GameObject("Collider").AddComponent<BoxCollider>();
                if (parent != null) collider.transform.parent = parent.transform;
                return collider;
            }
            var chunk = new GameObject("Chunk");
            // The chunk and puddle objects stay inactive, yet children of them are still
            // recognised.
            chunk.SetActive(false);
            chunk.AddComponent<SedimentChunk>();
            var puddle = new GameObject("Puddle");
            puddle.SetActive(false);
            puddle.AddComponent<SedimentPuddle>();

            Assert.True(Child(chunk).IsSedimentChunkCollider());
            Assert.False(Child(chunk).IsSedimentPuddleCollider());
            Assert.True(Child(puddle).IsSedimentPuddleCollider());
            // A parent without sediment components, a collider without a parent and a null
            // collider all give false.
            Assert.False(Child(new GameObject("Other")).IsSedimentChunkCollider());
            Assert.False(Child(null).IsSedimentPuddleCollider());
            Assert.False(((Collider)null).IsSedimentChunkCollider());
        }
    }
}
