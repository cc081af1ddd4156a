// Stand-in for UnityEngine.Collision and ContactPoint (the engine is not here): plain records of a contact; with no
// physics nothing creates them, so a new one is empty (no contacts, zero velocity).
using System;

namespace UnityEngine
{
    public partial class Collision
    {
        private ContactPoint[] contactPoints = new ContactPoint[0];

        public Vector3 relativeVelocity { get; private set; }
        public Vector3 impulse { get; private set; }
        public Collider collider { get; private set; }
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
        public Transform transform => rigidbody != null ? rigidbody.transform : (collider == null ? null : collider.transform);
        public GameObject gameObject => transform == null ? null : transform.gameObject;
        public int contactCount => contactPoints.Length;

        public ContactPoint GetContact(int index) => contactPoints[index];
    }

    public partial struct ContactPoint
    {
        public Vector3 point { get; private set; }
        public Vector3 normal { get; private set; }
        public Collider otherCollider { get; private set; }
    }
}
