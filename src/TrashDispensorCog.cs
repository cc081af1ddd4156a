/*
 * Spins a kinematic cog on the server only. On contact it destroys any trash prop it hits and
 * kills any player it hits. Clients run neither the rotation nor the collision handling.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
[RequireComponent(typeof(Rigidbody))]
public class TrashDispensorCog : MonoBehaviour
{
	private void Awake()
	{
		rigidbody = GetComponent<Rigidbody>();
		if (rigidbody)
		{
			// Kinematic, so the cog is moved only by MoveRotation and is not pushed by what it
			// hits.
			rigidbody.isKinematic = true;
		}
	}

	private void FixedUpdate()
	{
		if (!WobblyNetworkManager.Instance.IsServer())
		{
			return;
		}
		if (rigidbody)
		{
			// Turns about the local X axis at cogRotationSpeed degrees per second. At 50 with a
			// 0.02-second fixed step, that is one degree per step.
			rigidbody.MoveRotation(rigidbody.rotation * Quaternion.Euler(cogRotationSpeed * Time.fixedDeltaTime, 0, 0));
		}
	}

	private void OnCollisionEnter(Collision collision)
	{
		if (!WobblyNetworkManager.Instance.IsServer())
		{
			return;
		}
		TrashDispensorProp prop = collision.gameObject.GetComponent<TrashDispensorProp>();
		if (prop)
		{
			prop.GetNetworkObject()?.Destroy();
		}
		PlayerBody body = collision.gameObject.GetComponentElseParent<PlayerBody>();
		if (body)
		{
			var character = body.GetPlayerCharacter();
			if (character)
			{
				character.Kill(2f);
			}
		}
	}

	[SerializeField]
	private float cogRotationSpeed = 50;
	private new Rigidbody rigidbody;
}
