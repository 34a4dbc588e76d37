// Stand-in for UnityEngine.ParticleSystem (part of the Unity stand-in, not the engine): nothing is simulated or
// drawn; emitted particles are only counted in particleCount.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public class ParticleSystem : Component
    {
        ParticleSystemSimulationSpace m_SimulationSpace;
        MinMaxCurve m_StartSize = 1f;
        MinMaxCurve m_RateOverDistance = 0f;
        bool m_IsPlaying;

        public int particleCount { get; private set; }
        public bool isPlaying => m_IsPlaying;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public void Emit(int count)
        {
            // There is no cap: Unity stops at main.maxParticles (1000 by default), but
            // particleCount here grows with every call.
            particleCount += System.Math.Max(count, 0);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            // emitParams is ignored, while Unity applies its position and start size to the
            // emitted particles.
            Emit(count);
        }

        public void Play()
        {
            m_IsPlaying = true;
        }

        public void Stop()
        {
            m_IsPlaying = false;
        }

        public void Clear()
        {
            particleCount = 0;
        }

        // As in Unity, the module is a handle: setting its members changes the particle system.
        public struct MainModule
        {
            readonly ParticleSystem m_ParticleSystem;

            internal MainModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => m_ParticleSystem.m_SimulationSpace;
                set => m_ParticleSystem.m_SimulationSpace = value;
            }

            public MinMaxCurve startSize
            {
                get => m_ParticleSystem.m_StartSize;
                set => m_ParticleSystem.m_StartSize = value;
            }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_ParticleSystem;

            internal EmissionModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public MinMaxCurve rateOverDistance
            {
                get => m_ParticleSystem.m_RateOverDistance;
                set => m_ParticleSystem.m_RateOverDistance = value;
            }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public float constant { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // Blittable, since src keeps these in NativeLists.
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public float startSize { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
    }
}
