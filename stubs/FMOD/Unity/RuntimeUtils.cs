// Stand-in for FMODUnity.RuntimeUtils (the FMOD audio engine is not here): conversions from engine positions,
// transforms and bodies to FMOD's 3D attributes (real maths).
using FMOD;
using UnityEngine;

namespace FMODUnity
{
    public static class RuntimeUtils
    {
        public static VECTOR ToFMODVector(this Vector3 vec)
        {
            return new VECTOR { x = vec.x, y = vec.y, z = vec.z };
        }

        public static ATTRIBUTES_3D To3DAttributes(this Vector3 pos)
        {
            return new ATTRIBUTES_3D
            {
                position = pos.ToFMODVector(),
                forward = Vector3.forward.ToFMODVector(),
                up = Vector3.up.ToFMODVector()
            };
        }

        public static ATTRIBUTES_3D To3DAttributes(this Transform transform)
        {
            return new ATTRIBUTES_3D
            {
                position = transform.position.ToFMODVector(),
                forward = transform.forward.ToFMODVector(),
                up = transform.up.ToFMODVector()
            };
        }

        public static ATTRIBUTES_3D To3DAttributes(Transform transform, Rigidbody rigidbody = null)
        {
            ATTRIBUTES_3D attributes = transform.To3DAttributes();
            if (rigidbody)
            {
                attributes.velocity = rigidbody.velocity.ToFMODVector();
            }
            return attributes;
        }

        public static ATTRIBUTES_3D To3DAttributes(GameObject go, Rigidbody rigidbody = null)
        {
            return To3DAttributes(go.transform, rigidbody);
        }

        public static ATTRIBUTES_3D To3DAttributes(Transform transform, Rigidbody2D rigidbody)
        {
            ATTRIBUTES_3D attributes = transform.To3DAttributes();
            if (rigidbody)
            {
                Vector2 velocity = rigidbody.velocity;
                attributes.velocity = new VECTOR { x = velocity.x, y = velocity.y, z = 0f };
            }
            return attributes;
        }

        public static ATTRIBUTES_3D To3DAttributes(GameObject go, Rigidbody2D rigidbody)
        {
            return To3DAttributes(go.transform, rigidbody);
        }
    }
}
