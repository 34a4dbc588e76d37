/*
 * Runs every registered sediment web and web connector through the job system each frame, from one
 * hidden component that survives scene loads. Registration goes through the static methods, which
 * drop the call when no component exists. Update schedules each connector's connection job and
 * hands the combined handle to every web, so no web job starts before all connection jobs finish.
 * LateUpdate completes the web jobs and only then runs each connector's vertex job to completion,
 * one connector after another.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Brivatia
{
    /// <summary>
    /// Drives the sediment webs and their connectors each frame, after the effectors have cast their lights in Update
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class SedimentWebSystem : MonoBehaviour
    {
        private static SedimentWebSystem instance;

        private readonly List<SedimentWeb> sedimentWebs = new List<SedimentWeb>();
        private readonly List<SedimentWebConnector> sedimentWebConnectors = new List<SedimentWebConnector>();

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void RuntimeInitOnLoad()
        {
            // The bool conversion of UnityEngine.Object also counts a destroyed component as
            // missing, so a destroyed component is replaced.
            if (instance == false)
            {
                GameObject gameObject = new GameObject("Sediment Web System", typeof(SedimentWebSystem));
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                instance = gameObject.GetComponent<SedimentWebSystem>();

                DontDestroyOnLoad(gameObject);
            }
        }

        void Update()
        {
            // The Temp list is sized to the connector count, and the using declaration disposes it
            // when Update returns.
            using var connectionJobHandles = new NativeList<JobHandle>(sedimentWebConnectors.Count, Allocator.Temp);
            foreach (var connector in sedimentWebConnectors)
            {
                connectionJobHandles.Add(connector.ScheduleUpdateConnectionJob());
            }

            var connectionsHandle = JobHandle.CombineDependencies(connectionJobHandles);
            foreach (var sedimentWeb in sedimentWebs)
            {
                sedimentWeb.ScheduleJobs(connectionsHandle);
            }
        }

        void LateUpdate()
        {
            foreach (var sedimentWeb in sedimentWebs)
            {
                sedimentWeb.CompleteJobs();
            }

            foreach (var connector in sedimentWebConnectors)
            {
                connector.ScheduleUpdateVerticesJob();
                connector.CompleteUpdateVerticesJob();
            }
        }

        /// <summary>
        /// There is no duplicate check: a web added twice is scheduled twice per frame and needs
        /// two removals, since List.Remove takes only the first match.
        /// </summary>
        public static void AddSedimentWeb(SedimentWeb sedimentWeb)
        {
            if (instance)
            {
                instance.sedimentWebs.Add(sedimentWeb);
            }
        }

        public static void RemoveSedimentWeb(SedimentWeb sedimentWeb)
        {
            if (instance)
            {
                instance.sedimentWebs.Remove(sedimentWeb);
            }
        }

        public static void AddSedimentWebConnector(SedimentWebConnector connector)
        {
            if (instance)
            {
                instance.sedimentWebConnectors.Add(connector);
            }
        }

        public static void RemoveSedimentWebConnector(SedimentWebConnector connector)
        {
            if (instance)
            {
                instance.sedimentWebConnectors.Remove(connector);
            }
        }

        /// <summary>
        /// Returns without effect when no component exists.
        /// </summary>
        public static void CastSpotlightOnWeb(Vector3 lightOrigin, Vector3 lightDirection, float maxDistance, float spotAngle, SedimentWeb.Action action)
        {
            if (!instance)
            {
                return;
            }

            foreach (var sedimentWeb in instance.sedimentWebs)
            {
                sedimentWeb.CastSpotlightOnWeb(lightOrigin, lightDirection, maxDistance, spotAngle, action);
            }
        }
    }
}
