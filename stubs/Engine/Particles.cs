// Stand-in for the Unity engine (UnityEngine): particle systems holding their settings and particles.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Local, Hierarchy }
    public enum ParticleSystemCullingMode { Automatic, Pause }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Mesh }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color startColor { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
        }

        public sealed class MainModule
        {
            public bool playOnAwake { get; set; } = true;
            public bool loop { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public ParticleSystemCullingMode cullingMode { get; set; }
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; } = Color.white;
        }

        public sealed class EmissionModule { public bool enabled { get; set; } = true; }
        public sealed class ShapeModule { public bool enabled { get; set; } = true; }
        public sealed class CollisionModule { public bool enabled { get; set; } }

        private readonly List<Particle> particles = new List<Particle>();

        // A particle system always comes with its renderer.
        public ParticleSystem()
        {
            if (gameObject != null && gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Play only sets the flag; nothing here moves or ages particles, so remainingLifetime
        /// keeps its start value.
        /// </summary>
        public void Play() => isPlaying = true;

        /// <summary>
        /// withChildren is ignored here, while Unity also stops child systems when it is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles.Clear();
        }

        public void Clear() => particles.Clear();

        /// <summary>
        /// Particles get no velocity here and start at the system's position or the origin, unlike
        /// Unity, which spawns them from the shape at the start speed.
        /// </summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && particles.Count < main.maxParticles; i++)
                particles.Add(new Particle
                {
                    position = main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    startSize = main.startSize.constant,
                    startColor = main.startColor.color,
                    startLifetime = main.startLifetime.constant,
                    remainingLifetime = main.startLifetime.constant
                });
        }

        public int GetParticles(Particle[] values)
        {
            int count = Mathf.Min(values.Length, particles.Count);
            particles.CopyTo(0, values, 0, count);
            return count;
        }

        public void SetParticles(Particle[] values, int size)
        {
            particles.Clear();
            for (int i = 0; i < size && i < values.Length && i < main.maxParticles; i++) particles.Add(values[i]);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }
}
