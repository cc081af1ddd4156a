/*
 * Spins the object about its local z axis at speed degrees per second; bClockwise sets the sign of
 * the angle.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class UIRotate : MonoBehaviour
{
    [SerializeField] private bool bClockwise = true;
    [SerializeField] private float speed = 1;

    void Update()
    {
        if (bClockwise)
        {
            // Multiplying on the right applies the turn about the object's own z axis.
            transform.rotation *= Quaternion.AngleAxis(speed * Time.deltaTime, Vector3.forward);
        }
        else
        {
            transform.rotation *= Quaternion.AngleAxis(-speed * Time.deltaTime, Vector3.forward);
        }
    }
}
