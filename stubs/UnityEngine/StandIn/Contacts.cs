// Stand-in for the contact reports of the engine's physics step (there is no physics simulation): the start or a test
// says that two colliders touch or part, and the engine sends what Unity sends then. When either collider is a
// trigger: OnTriggerEnter/OnTriggerExit(Collider other), if either side has a rigidbody. Otherwise:
// OnCollisionEnter/OnCollisionExit(Collision), if either side has a non-kinematic rigidbody; each side's Collision
// describes the other side (its collider and rigidbody, one contact point on it with the normal pointing back at this
// side, and the relative velocity of the two: the other's velocity less this side's, so a head-on hit runs along the
// normal).
// The messages go to the scripts (disabled ones too) of each collider's object and, if it differs, of the object of
// the rigidbody the collider is attached to.
namespace UnityEngine
{
    public partial class Collision
    {
        internal Collision(Collider self, Collider other)
        {
            collider = other;
            Rigidbody mine = self.attachedRigidbody;
            Rigidbody theirs = other.attachedRigidbody;
            relativeVelocity = (theirs != null ? theirs.velocity : Vector3.zero) - (mine != null ? mine.velocity : Vector3.zero);
            Vector3 center = self.bounds.center;
            Vector3 point = other.ClosestPoint(center);
            Vector3 normal = (center - point).normalized;
            contactPoints = new[] { new ContactPoint(point, normal == Vector3.zero ? Vector3.up : normal, other) };
        }
    }

    public partial struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal, Collider otherCollider)
        {
            this.point = point;
            this.normal = normal;
            this.otherCollider = otherCollider;
        }
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>The two colliders start touching (OnCollisionEnter or OnTriggerEnter on both sides).</summary>
        public static void BeginContact(Collider a, Collider b) => Report(a, b, "OnCollisionEnter", "OnTriggerEnter");

        /// <summary>The two colliders stop touching (OnCollisionExit or OnTriggerExit on both sides).</summary>
        public static void EndContact(Collider a, Collider b) => Report(a, b, "OnCollisionExit", "OnTriggerExit");

        static void Report(Collider a, Collider b, string collisionMessage, string triggerMessage)
        {
            Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
            if (a.isTrigger || b.isTrigger)
            {
                if (ra == null && rb == null)
                    return;
                Send(a, triggerMessage, b);
                Send(b, triggerMessage, a);
                return;
            }
            if ((ra == null || ra.isKinematic) && (rb == null || rb.isKinematic))
                return;
            Send(a, collisionMessage, new Collision(a, b));
            Send(b, collisionMessage, new Collision(b, a));
        }

        static void Send(Collider self, string message, object value)
        {
            self.gameObject.SendMessage(message, value, SendMessageOptions.DontRequireReceiver);
            Rigidbody body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject)
                body.gameObject.SendMessage(message, value, SendMessageOptions.DontRequireReceiver);
        }
    }
}
