// Stand-in for UnityEngine.ParticleSystem, its modules and ParticleCollisionEvent (the engine is not here): the system
// holds its settings and its play state; nothing is emitted or drawn, so there are never any live particles, and a
// system that does not loop is done playing once its duration has passed. As in Unity, a module is a view onto its
// system: setting a property on a copied module struct changes the system.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        private bool playing;
        private float playTime;
        private MinMaxGradient mainStartColor = new MinMaxGradient(Color.white);
        private bool mainLoop = true;
        private float mainDuration = 5f;
        private MinMaxCurve mainStartLifetime = new MinMaxCurve(5f);
        private bool emissionEnabled = true;
        private ParticleSystemCollisionQuality collisionQuality;
        private float collisionColliderForce;
        private float collisionRadiusScale = 1f;
        private readonly List<Component> triggerColliders = new List<Component>();
        private MinMaxGradient trailsColorOverLifetime = new MinMaxGradient(Color.white);

        public bool isPlaying => playing && (mainLoop || Time.time - playTime < mainDuration);
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public TrailModule trails => new TrailModule(this);

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                if (!system.isPlaying)
                {
                    system.playing = true;
                    system.playTime = Time.time;
                }
            }
        }

        public void Stop() => Stop(true);

        public void Stop(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.playing = false;
            }
        }

        /// <summary>
        /// Always returns 0 and leaves the array as it was, whereas Unity copies the system's live
        /// particles into it and returns how many it copied.
        /// </summary>
        public int GetParticles(Particle[] particles) => 0;

        /// <summary>
        /// Empty body, so the call has no effect, whereas Unity emits count particles using the
        /// given parameters.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
        }

        /// <summary>
        /// Only clears the list and returns 0, whereas Unity fills it with this system's collision
        /// events for the given GameObject and returns their count.
        /// </summary>
        public int GetCollisionEvents(GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            return 0;
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public partial struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxGradient startColor
            {
                get => system.mainStartColor;
                set => system.mainStartColor = value;
            }

            public bool loop
            {
                get => system.mainLoop;
                set => system.mainLoop = value;
            }

            public float duration
            {
                get => system.mainDuration;
                set => system.mainDuration = value;
            }

            public MinMaxCurve startLifetime
            {
                get => system.mainStartLifetime;
                set => system.mainStartLifetime = value;
            }
        }

        public partial struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
            }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.emissionEnabled;
                set => system.emissionEnabled = value;
            }
        }

        public partial struct CollisionModule
        {
            private readonly ParticleSystem system;

            internal CollisionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public ParticleSystemCollisionQuality quality
            {
                get => system.collisionQuality;
                set => system.collisionQuality = value;
            }

            public float colliderForce
            {
                get => system.collisionColliderForce;
                set => system.collisionColliderForce = value;
            }

            public float radiusScale
            {
                get => system.collisionRadiusScale;
                set => system.collisionRadiusScale = value;
            }
        }

        public partial struct TriggerModule
        {
            private readonly ParticleSystem system;

            internal TriggerModule(ParticleSystem system)
            {
                this.system = system;
            }

            public void AddCollider(Component collider) => system.triggerColliders.Add(collider);
            public void RemoveCollider(Component collider) => system.triggerColliders.Remove(collider);
        }

        public partial struct TrailModule
        {
            private readonly ParticleSystem system;

            internal TrailModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxGradient colorOverLifetime
            {
                get => system.trailsColorOverLifetime;
                set => system.trailsColorOverLifetime = value;
            }
        }

        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public Color color { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public partial struct Particle
        {
            public Vector3 position { get; set; }
        }

        public partial struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 rotation3D { get; set; }
        }
    }

    public partial struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; private set; }
        public Vector3 normal { get; private set; }
        public Vector3 velocity { get; private set; }
    }

    public enum ParticleSystemCollisionQuality
    {
        High = 0,
        Medium = 1,
        Low = 2
    }
}
