// Stand-in for UnityEngine.Rigidbody and Rigidbody2D (the engine is not here): holds what is set on it; forces change
// the velocity once, as one fixed step of 0.02 s would; nothing moves the body by itself (no physics simulation).
using System;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        /// <summary>
        /// This step is used whatever Time.fixedDeltaTime is, whereas Unity scales Force and
        /// Acceleration by the current fixed step. With Force mode, 10 N on a 1 kg body adds 0.2
        /// m/s here.
        /// </summary>
        private const float FixedStep = 0.02f;
        private bool sleeping;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get; set; }
        public int solverIterations { get; set; } = 6;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = new Vector3(1f, 1f, 1f);
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>
        /// Moves the transform at once, as a teleport. In Unity a kinematic body is moved during
        /// the next physics step instead.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public void Sleep()
        {
            sleeping = true;
            velocity = Vector3.zero;
            angularVelocity = Vector3.zero;
        }

        public void WakeUp() => sleeping = false;
        public bool IsSleeping() => sleeping;

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            sleeping = false;
            velocity += VelocityChange(force, mode, mass);
        }

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            sleeping = false;
            Vector3 change = VelocityChange(torque, mode, 1f);
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
            {
                Vector3 i = inertiaTensor;
                // Divided axis by axis in world space, ignoring inertiaTensorRotation and the
                // body's rotation, which Unity takes into account. freezeRotation is not checked
                // here either.
                change = new Vector3(i.x > 0f ? change.x / i.x : 0f, i.y > 0f ? change.y / i.y : 0f, i.z > 0f ? change.z / i.z : 0f);
            }
            Vector3 w = angularVelocity + change;
            if (w.magnitude > maxAngularVelocity)
            {
                w = w.normalized * maxAngularVelocity;
            }
            angularVelocity = w;
        }

        public void AddRelativeTorque(Vector3 torque) => AddRelativeTorque(torque, ForceMode.Force);
        public void AddRelativeTorque(Vector3 torque, ForceMode mode) => AddTorque(transform.rotation * torque, mode);

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            Vector3 worldCenter = transform.position + transform.rotation * centerOfMass;
            AddTorque(Vector3.Cross(position - worldCenter, force), mode);
        }

        // Unity's documented rule: the force falls off linearly with distance up to the radius (0: no limit), pushing
        // away from the explosion point, which upwardsModifier lowers to lift the body.
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
        {
            Vector3 center = transform.position;
            float distance = (center - explosionPosition).magnitude;
            if (explosionRadius > 0f && distance > explosionRadius)
            {
                return;
            }
            Vector3 origin = explosionPosition - new Vector3(0f, upwardsModifier, 0f);
            Vector3 direction = (center - origin).normalized;
            float scale = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
            AddForce(direction * (explosionForce * scale), mode);
        }

        internal static Vector3 VelocityChange(Vector3 amount, ForceMode mode, float mass)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    return amount * (FixedStep / (mass > 0f ? mass : 1f));
                case ForceMode.Acceleration:
                    return amount * FixedStep;
                case ForceMode.Impulse:
                    return amount / (mass > 0f ? mass : 1f);
                default:
                    return amount;
            }
        }
    }

    public partial class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
    }
}
