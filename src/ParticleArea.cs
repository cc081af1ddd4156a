/*
 * Plays a set of BaseParticles while at least one local player is inside this object's trigger and
 * stops them when the last one leaves. OnValidate adds the WobblyPlayerCharacterTrigger in the
 * editor if it is missing. NetworkStart subscribes to that trigger's first-enter and last-exit
 * events.
 */
using UnityEngine;
using HawkNetworking;

public class ParticleArea : HawkNetworkSubBehaviour
{
	[SerializeField]
	private BaseParticle[] particles;

	protected override void OnValidate()
	{
		base.OnValidate();

		if(!GetComponent<WobblyPlayerCharacterTrigger>())
		{
			gameObject.AddComponent<WobblyPlayerCharacterTrigger>();
		}
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		WobblyPlayerCharacterTrigger wobblyPlayerCharacterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
		if(wobblyPlayerCharacterTrigger)
		{
			wobblyPlayerCharacterTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnter;
			wobblyPlayerCharacterTrigger.onLastLocalPlayerExit += OnLastLocalPlayerExit;
		}
	}

	private void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		if(particles != null)
		{
			for(int i = 0; i < particles.Length; i++)
			{
				// Unassigned or destroyed entries in the array are skipped.
				if(particles[i])
				{
					particles[i].Play();
				}
			}
		}
	}

	private void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
	{
		if(particles != null)
		{
			for(int i = 0; i < particles.Length; i++)
			{
				if(particles[i])
				{
					particles[i].Stop();
				}
			}
		}
	}
}
