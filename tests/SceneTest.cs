using System;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Brivatia.Tests
{
    // Each test gets an empty scene; Play() enters play mode as the host does.
    public abstract class SceneTest : IDisposable
    {
        /// <summary>
        /// All tests share one host, so parallel runs are off and the host is reset at both the
        /// start and the end of each test.
        /// </summary>
        protected SceneTest()
        {
            Host.Reset();
        }

        public void Dispose()
        {
            Host.Reset();
        }

        protected static void Play()
        {
            Host.Start();
        }

        /// <summary>
        /// The default step is 1/30 s.
        /// </summary>
        protected static void Frames(int count, float deltaTime = 1f / 30f)
        {
            for (int i = 0; i < count; i++)
            {
                Host.Frame(deltaTime);
            }
        }
    }
}
