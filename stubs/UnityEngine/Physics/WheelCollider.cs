// Stand-in for UnityEngine.WheelCollider, WheelHit and WheelFrictionCurve (the engine is not here): the wheel holds its
// settings; with no physics it never touches the ground, does not turn, and sits where its transform is.
using System;

namespace UnityEngine
{
    public partial class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public float steerAngle { get; set; }
        public WheelFrictionCurve forwardFriction { get; set; } = new WheelFrictionCurve { stiffness = 1f, asymptoteValue = 0.5f };
        public WheelFrictionCurve sidewaysFriction { get; set; } = new WheelFrictionCurve { stiffness = 1f, asymptoteValue = 0.75f };
        public bool isGrounded => false;
        public float rpm => 0f;

        public bool GetGroundHit(out WheelHit hit)
        {
            hit = default(WheelHit);
            return false;
        }

        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            pos = transform.position;
            quat = transform.rotation;
        }
    }

    public partial struct WheelHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float sidewaysSlip { get; set; }
    }

    public partial struct WheelFrictionCurve
    {
        public float stiffness { get; set; }
        public float asymptoteValue { get; set; }
    }
}
