/*
 * Moves the BaseParticle's sound event to the position of one live particle each frame. Play and
 * stop events from the BaseParticle start and stop a coroutine, and Awake starts it at once if
 * playback is already under way. When no particle is alive, the coroutine calls Stop on the
 * BaseParticle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class BaseParticleOneAudioParticlePosition : MonoBehaviour
{
	private ParticleSystem.Particle[] particlesCache = new ParticleSystem.Particle[1];

	private BaseParticle baseParticle;
	private Coroutine updateCoroutine = null;

	private void Awake()
	{
		baseParticle = GetComponent<BaseParticle>();
		baseParticle.onPlay += OnPlayParticle;
		baseParticle.onStop += OnStopParticle;

		if(baseParticle.IsPlaying())
		{
			OnPlayParticle(baseParticle);
		}
	}

	private void OnPlayParticle(BaseParticle baseParticle)
	{
		if(updateCoroutine == null)
		{
			updateCoroutine = StartCoroutine(UpdateEnumerator());
		}
	}

	private void OnStopParticle(BaseParticle baseParticle)
	{
		if(updateCoroutine != null)
		{
			StopCoroutine(updateCoroutine);
			updateCoroutine = null;
		}
	}

	private void OnDisable()
	{
		// Disabling the GameObject stops its coroutines, so drop the stale handle.
		updateCoroutine = null;
	}

	private IEnumerator UpdateEnumerator()
	{
		ParticleSystem[] particleSystems = baseParticle.GetParticleSystems();
		// Detaching stops FMOD from updating the event from the GameObject's transform, so the
		// positions set below are not overwritten.
		FMODUnity.RuntimeManager.DetachInstanceFromGameObject(baseParticle.GetEventInstance());

		while(true)
		{
			yield return null;

			// Only the first system's first particle is read, because the cache holds a single
			// element.
			int particleCount = particleSystems[0].GetParticles(particlesCache);
			if(particleCount > 0)
			{
				FMOD.Studio.EventInstance eventInstance = baseParticle.GetEventInstance();
				if(eventInstance.isValid())
				{
					eventInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(particlesCache[0].position));
				}
			}
			else
			{
				// All particles are dead, stop particle untill we play it again.
				baseParticle.Stop();
			}
		}
	}
}
