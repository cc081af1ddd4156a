/*
 * Drives up to maxEmitters looping FMOD event instances that follow clusters of live particles, so
 * one sound can cover a spread-out effect. When the linked BaseParticle reports play, a coroutine
 * runs each frame while it keeps playing. On each run it reads particle positions, splits them
 * into consecutive index groups, places one emitter at each group's bounding-box centre and
 * releases leftover emitters. Emitters are created lazily per slot. They are stopped and released
 * when playback ends, the component is disabled or it is destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
[ExecuteAlways]
[ExecuteInEditMode]
[RequireComponent(typeof(BaseParticle))]
public class BaseParticleHookSoundOnMultipleParticles : MonoBehaviour
{
	[SerializeField]
	private ParticleSystem particleSystem;
	[SerializeField]
	[EventRef]
	private string sound;
	[SerializeField]
	private int maxEmitters = 5;
	[SerializeField]
	private int minParticlesPerEmitter = 3;

	[SerializeField]
	private float editorVisualScale = 3.0f;
	[SerializeField]
	private bool bEditorShowDebug = false;

	private BaseParticle baseParticle;

	private List<FMOD.Studio.EventInstance> emitters = null;
	private Vector3[] emittersPreviousPos;
	private Coroutine coroutine = null;

	/// <summary>
	/// Shared by every instance; GetParticles fills at most its 100 slots, so only the first 100
	/// particles take part in grouping.
	/// </summary>
	private static ParticleSystem.Particle[] CachedParticles = new ParticleSystem.Particle[100];

	private void Awake()
	{
		baseParticle = GetComponent<BaseParticle>();
		baseParticle.onPlay += OnParticlePlayed;
	}
	private void OnDestroy()
	{
		CleanUpEmitters(FMOD.Studio.STOP_MODE.IMMEDIATE);
	}
	private void OnEnable()
	{
		// Resumes only a particle that was played before, not one playing on its first enable.
		if(emitters != null && baseParticle && baseParticle.IsPlaying())
		{
			OnParticlePlayed(baseParticle);
		}
	}
	private void OnDisable()
	{
		// Unity stops coroutines on deactivation, so release what the coroutine would have.
		if(coroutine != null)
		{
			coroutine = null;
			CleanUpEmitters(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
		}
	}

	private void OnValidate()
	{
	}

	private void OnParticlePlayed(BaseParticle baseParticle)
	{
		// Skips if a coroutine already runs, so repeated play events don't start a second loop;
		// the lists are created once and kept, which OnEnable relies on as its played-before
		// marker.
		if(coroutine == null && particleSystem && !string.IsNullOrEmpty(sound))
		{
			if(emitters == null)
			{
				emitters = new List<FMOD.Studio.EventInstance>(maxEmitters);
				emittersPreviousPos = new Vector3[maxEmitters];
			}
			coroutine = StartCoroutine(UpdateEnumerator());
		}
	}

	private IEnumerator UpdateEnumerator()
	{
		while(baseParticle.IsPlaying())
		{
			// Waits a frame before the first update, and the loop ends once IsPlaying turns false.
			yield return null;
			UpdateEmitters();
		}
		CleanUpEmitters(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
		coroutine = null;
	}

	private void UpdateEmitters()
	{
		int particleCount = particleSystem.GetParticles(CachedParticles);
		int numEmitters = 0;
		if(particleCount > 0)
		{
			Bounds bounds = new Bounds(CachedParticles[0].position, Vector3.zero);

			// particleCount = 23 with maxEmitters 5 gives ceil(4.6) = 5 per group. particleCount = 6 gives 2, which is
			// raised to the minimum of 3.
			int particlesPerEmitter = Mathf.CeilToInt((float)particleCount / (float)maxEmitters);
			particlesPerEmitter = Mathf.Max(particlesPerEmitter, minParticlesPerEmitter);

			// Index 0 seeded the bounds; each index that is a multiple of the group size closes
			// the current group at its centre and starts a new one there.
			for(int i = 1; i < particleCount; i++)
			{
				if(i % particlesPerEmitter != 0)
				{
					bounds.Encapsulate(CachedParticles[i].position);
				}
				else
				{
					SetEmitterPosition(numEmitters++, bounds.center);
					bounds = new Bounds(CachedParticles[i].position, Vector3.zero);
				}
			}

			// The trailing partial group gets an emitter only below the cap. With particleCount = 23 and 5 per
			// group, indices 20–22 become the fifth.
			if(numEmitters < maxEmitters)
			{
				SetEmitterPosition(numEmitters++, bounds.center);
			}
		}

		// Releases slots beyond this frame's count, walking from the end so RemoveAt never shifts
		// an unvisited item; with no particles every emitter goes.
		for(int i = emitters.Count - 1; i >= numEmitters; i--)
		{
			emitters[i].stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			emitters[i].release();
			emitters.RemoveAt(i);
		}
	}

	private void SetEmitterPosition(int emitterIndex, Vector3 position)
	{
		FMOD.Studio.EventInstance emitter;
		if(emitters.Count > emitterIndex)
		{
			emitter = emitters[emitterIndex];
		}
		else
		{
			emitter = RuntimeManager.CreateInstance(sound);
			emitter.start();
			emitters.Add(emitter);
		}
		// Smooths movement per slot: at 60 fps the factor is about 0.17, so the emitter moves a
		// sixth of the way to the new centre each frame; a slot's first target is blended from the
		// zero vector.
		position = Vector3.Lerp(emittersPreviousPos[emitterIndex], position, Time.deltaTime * 10.0f);
		emittersPreviousPos[emitterIndex] = position;
		emitter.set3DAttributes(position.To3DAttributes());
	}

	private void CleanUpEmitters(FMOD.Studio.STOP_MODE mode)
	{
		if(emitters != null)
		{
			for(int i = 0; i < emitters.Count; i++)
			{
				emitters[i].stop(mode);
				emitters[i].release();
			}
			emitters.Clear();
		}
	}
}
