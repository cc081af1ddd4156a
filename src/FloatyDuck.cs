/*
 * Every tenth of a second, enables the player collider object only while the duck stays roughly
 * upright.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[DisallowMultipleComponent]
public class FloatyDuck : MonoBehaviour
{
    [SerializeField] private GameObject playerColliderGameObject;

    private float time;
    
    private void Update()
    {
        // 0.1 seconds.
        if (Time.time - time >= (1 / 10.0f))
        {
            time = Time.time;
            if (playerColliderGameObject)
            {
                // A dot of 0.5 between world up and the duck's up is a 60 degree tilt; beyond that
                // the collider turns off.
                float dot = Vector3.Dot(Vector3.up, transform.up);
                playerColliderGameObject.SetActive(dot >= 0.5f);
            }
        }
    }
}
