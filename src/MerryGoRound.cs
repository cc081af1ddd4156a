/*
 * Spins the object around the world Y axis at a fixed rate, driven only on the network server.
 */
using UnityEngine;

public class MerryGoRound : MonoBehaviour
{
    private const float RotationSpeed = 50f;

    private Rigidbody rigidbody;
    private float yRotation;
    private DynamicObject dynamicObject;

    private void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
        dynamicObject = GetComponent<DynamicObject>();
    }

    // Update is called once per frame
    void Update()
    {
        // Clients never rotate it here; only the server advances the angle.
        if (dynamicObject && dynamicObject.networkObject != null && dynamicObject.networkObject.IsServer())
        {
            // Accumulates 50 degrees per second, for example 100 degrees after two seconds.
            yRotation += Time.deltaTime * RotationSpeed;
            // Sets an absolute rotation, so any X or Z tilt is reset to zero each frame.
            rigidbody.transform.rotation = Quaternion.Euler(0f, yRotation, 0f);
        }
    }
}
