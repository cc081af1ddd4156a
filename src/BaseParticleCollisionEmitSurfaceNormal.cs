/*
 * Spawns one particle from a separate sub-emitter at each point where this object's particles hit
 * a collider, turned to face along the surface normal. The particle system is fetched in Start,
 * and each collision callback copies the events for the hit object into a reused list before
 * emitting one particle per event.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class BaseParticleCollisionEmitSurfaceNormal : MonoBehaviour
{
	[SerializeField]
	private ParticleSystem subEmitter;

	private List<ParticleCollisionEvent> collisionEvents = new List<ParticleCollisionEvent>();
	private ParticleSystem ps;
	private void Start()
	{
		ps = GetComponent<ParticleSystem>();
	}

	private void OnParticleCollision(GameObject other)
	{
		int particleCollisionEventsCount = ps.GetCollisionEvents(other, collisionEvents);
		for (int i = 0; i < particleCollisionEventsCount; i++)
		{
			ParticleCollisionEvent particleCollisionEvent = collisionEvents[i];

			// Change the position slightly to avoid overlapping with the ground.
			ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams();
			// The offset is a quarter of the collision radius scale: with a radius scale of 2 the
			// point moves 0.5 units against the normal.
			emitParams.position = particleCollisionEvent.intersection - (particleCollisionEvent.normal * (ps.collision.radiusScale* 0.25f));

			// Align the forward with the surface normal
			Quaternion rotQ = Quaternion.FromToRotation(-Vector3.forward, particleCollisionEvent.normal);
			emitParams.rotation3D = rotQ.eulerAngles;

			subEmitter.Emit(emitParams, 1);
		}
	}
}
