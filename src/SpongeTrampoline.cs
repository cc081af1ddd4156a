/*
 * Adds visuals to the base trampoline bounce: a bounce animator trigger and a splash particle
 * played through ParticleManager at the splash transform's pose. Either one is skipped if its
 * reference is unassigned.
 */
using UnityEngine;

public class SpongeTrampoline : Trampoline
{
	[SerializeField]
	private Animator animator;

	[SerializeField]
	private BaseParticle splashParticlePrefab;

	[SerializeField]
	private Transform splashParticleTransform;

	protected override void PlayBounceSound_Internal()
	{
		base.PlayBounceSound_Internal();
		if (animator)
		{
			animator.SetTrigger("tBounce");
		}
		if (splashParticleTransform && splashParticlePrefab)
		{
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(splashParticlePrefab, splashParticleTransform.position, splashParticleTransform.rotation, 1f, SoundRoom.None);
		}
	}
}
