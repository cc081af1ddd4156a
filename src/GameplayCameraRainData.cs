/*
 * Holds one weather type's sound event and its light and heavy particle systems. It hands out the
 * pair for a given intensity and forwards collision quality and trigger colliders to whichever
 * particle systems are assigned.
 */
using UnityEngine;
using FMODUnity;

[System.Serializable]
public class GameplayCameraRainData
{
	[SerializeField, EventRef]
	private string sound = "event:/Ambience/Amb_2D_Rain";
	[SerializeField]
	private ParticleSystem lightParticle;
	[SerializeField]
	private ParticleSystem heavyParticle;

	public void Get(WeatherIntensity rainState, out string sound, out ParticleSystem particleSystem)
	{
		sound = null;
		particleSystem = null;
		// Any intensity other than Light or Heavy, such as None, leaves both outputs null, so the
		// caller plays no sound. Both intensities share one sound event.
		switch (rainState)
		{
			case WeatherIntensity.Light: particleSystem = lightParticle; sound = this.sound; break;
			case WeatherIntensity.Heavy: particleSystem = heavyParticle; sound = this.sound; break;
		}
	}

	public void SetCollisionQuality(ParticleSystemCollisionQuality collisionQuality)
	{
		if (lightParticle)
		{
			ParticleSystem.CollisionModule collision = lightParticle.collision;
			collision.quality = collisionQuality;
		}
		if (heavyParticle)
		{
			ParticleSystem.CollisionModule collision = heavyParticle.collision;
			collision.quality = collisionQuality;
		}
	}

	public void AddTriggerCollider(Collider collider)
	{
		if (lightParticle) lightParticle.trigger.AddCollider(collider);
		if (heavyParticle) heavyParticle.trigger.AddCollider(collider);
	}

	public void RemoveTriggerCollider(Collider collider)
	{
		if (lightParticle) lightParticle.trigger.RemoveCollider(collider);
		if (heavyParticle) heavyParticle.trigger.RemoveCollider(collider);
	}
}
