/*
 * Plays a one-shot sound in a sound room where this object's particles hit something, provided the
 * hit speed lies within a set range.
 */
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(ParticleSystem))]
public class PlayOnCollisionParticle : MonoBehaviour
{
	[SerializeField]
	[EventRef]
	private string sound;
	[SerializeField]
	private SoundRoom soundRoom;
	[SerializeField]
	private float minVelocityForSound;
	[SerializeField]
	private float maxVelocityForSound = 10000.0f;

	/// <summary>
	/// Static, so all instances share one buffer; it is cleared before each fill.
	/// </summary>
	private static List<ParticleCollisionEvent> collisionEvents = new List<ParticleCollisionEvent>();
	private ParticleSystem particleSystem;
	private float minVelocityForSoundSqr;
	private float maxVelocityForSoundSqr;

	private void Start()
	{
		particleSystem = GetComponent<ParticleSystem>();
		// Squared limits let the check compare sqrMagnitude without a square root.
		maxVelocityForSoundSqr = maxVelocityForSound * maxVelocityForSound;
		minVelocityForSoundSqr = minVelocityForSound * minVelocityForSound;
	}
	private void OnValidate()
	{
		maxVelocityForSoundSqr = maxVelocityForSound * maxVelocityForSound;
	}

	private void OnParticleCollision(GameObject other)
	{
		collisionEvents.Clear();

		int particleCollisionEventsCount = particleSystem.GetCollisionEvents(other, collisionEvents);

		if(particleCollisionEventsCount > 0)
		{
			// Only the first event per callback is tested, giving at most one sound per collided
			// object per call. Example: min 2 and max 10 give 4 and 100, so a velocity of length 3
			// (squared 9) plays, while length exactly 2 does not because the lower bound is
			// exclusive.
			ParticleCollisionEvent collisionEvent = collisionEvents[0];
			float vecLenSqr = collisionEvent.velocity.sqrMagnitude;
			if(vecLenSqr > minVelocityForSoundSqr && vecLenSqr <= maxVelocityForSoundSqr)
			{
				WobblySoundRoomManager.PlayOneShot(soundRoom, sound, collisionEvent.intersection);
			}
		}
	}
}
