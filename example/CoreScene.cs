/*
 * Runs three independent checks on a reset host and prints what each component computed. A
 * SmoothVelocity is moved by hand over 60 frames. An effector packs two geometries, before and
 * after one of them is deactivated. A gradient controller's change events are counted around a
 * move. Last, a spotlight is expressed in geometry 0's local space and its falloff is evaluated at
 * that space's origin.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia.Example
{
    // A moving object with SmoothVelocity, an effector with two geometries, a gradient controller that is moved
    public static class CoreScene
    {
        public static void Run()
        {
            Host.Reset();
            Host.Start();

            var mover = new GameObject("Mover").AddComponent<SmoothVelocity>();

            var geometries = new List<SedimentEffectorGeometry>();
            for (int i = 0; i < 2; i++)
            {
                var geometry = new GameObject("Geometry" + i).AddComponent<SedimentEffectorGeometry>();
                // Geometry 0 sits at (0, 1, 0) with size 0.5, and geometry 1 at (2, 1, 0) with
                // size 1.5.
                geometry.transform.position = new Vector3(i * 2f, 1f, 0f);
                geometry.size = 0.5f + i;
                geometries.Add(geometry);
            }
            var effectorObject = new GameObject("Effector");
            // Inactive while the geometry list is assigned, so the effector's Awake and OnEnable
            // already see both geometries.
            effectorObject.SetActive(false);
            var effector = effectorObject.AddComponent<SedimentEffector>();
            effector.geometry = geometries;
            effectorObject.SetActive(true);

            var gradient = new GameObject("Gradient").AddComponent<SedimentChunkGradientController>();
            int gradientChanges = 0;
            // Held in a variable so the same delegate instance can be removed at the end; a second
            // lambda written for -= would be a different instance and would not unsubscribe.
            Action<SedimentChunkGradientController> countChange = c => gradientChanges++;
            SedimentChunkGradientController.OnGradientChanged += countChange;

            for (int i = 0; i < 60; i++)
            {
                // The frame runs before the move, so the move made on the last pass (i = 59) is
                // first seen by the extra frame after the loop.
                Host.Frame(1f / 30f);
                // Along x at 3 units per second, turning toward z after the first second
                mover.transform.position += i < 30 ? new Vector3(0.1f, 0f, 0f) : new Vector3(0f, 0f, 0.1f);
            }
            Host.Frame(1f / 30f);
            Console.WriteLine($"SmoothVelocity: speed {mover.speed:F3} (moved 0.1 per 1/30 s), direction {mover.direction}");

            Console.WriteLine($"Effector: {effector.count} geometries packed");
            for (int i = 0; i < effector.count; i++)
            {
                Console.WriteLine($"  geometry {i}: props {effector.props[i]}, world origin in its space {effector.transforms[i].MultiplyPoint3x4(Vector3.zero)}");
            }
            // Deactivating the second geometry's GameObject and then stepping one frame lets the
            // print compare the effector's packed count before and after.
            geometries[1].gameObject.SetActive(false);
            Host.Frame(1f / 30f);
            Console.WriteLine($"Effector after geometry 1 is deactivated: {effector.count} packed");

            // Snapshot taken before the move, so the second number counts only events raised by
            // the frame that follows it.
            int before = gradientChanges;
            gradient.transform.position = new Vector3(0f, 2f, 0f);
            Host.Frame(1f / 30f);
            SedimentChunkGradientController.OnGradientChanged -= countChange;
            Console.WriteLine($"Gradient controller: {before} changes before the move (Start, first frame), {gradientChanges - before} after it");

            // Geometry 0 is at (0, 1, 0) with no rotation or scale, so the world point (0, 4, 0)
            // lies at (0, 3, 0) in its space, straight above the local origin where falloff is
            // then evaluated.
            var spot = SedimentCastSpotlightUtil.LocalSpaceSpotlightInfo(geometries[0].transform, new float3(0f, 4f, 0f), new float3(0f, -1f, 0f), 5f, 60f);
            float falloff = SedimentCastSpotlightUtil.CalculateLimitedInverseSquareFalloff(spot, float3.zero);
            Console.WriteLine($"Spotlight in geometry 0's space: origin {spot.lightOrigin}, falloff at its origin {falloff:F3}");
        }
    }
}
