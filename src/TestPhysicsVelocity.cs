using UnityEngine;

/// <summary>
/// Forces a constant Rigidbody velocity on every physics step.
/// </summary>
public class TestPhysicsVelocity : MonoBehaviour
{
    [SerializeField]
    private Vector3 velocity;

    // Update is called once per frame
    void FixedUpdate()
    {
        GetComponent<Rigidbody>().velocity = velocity;
    }
}
