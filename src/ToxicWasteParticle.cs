/*
 * A BaseParticle that, when played on the server, tints every character customization within
 * impactRadius green for greenCharacterForSeconds.
 */
using UnityEngine;

using FMOD.Studio;
using HawkNetworking;

public class ToxicWasteParticle : BaseParticle
{
	[SerializeField]
	private float impactRadius = 10.0f;
	[SerializeField]
	private float greenCharacterForSeconds = 5.0f;

	public override void Play(System.Action<EventInstance> onPrePlaySound = null)
	{
		base.Play(onPrePlaySound);

		// Only the server applies the tint; other peers just play the effect.
		if(HawkNetworkManager.DefaultInstance.IsServer())
		{
			Collider[] colliders = Physics.OverlapSphere(transform.position, impactRadius);
			foreach(var collider in colliders)
			{
				// Skips colliders on this object or any of its ancestors.
				if(!transform.IsChildOf(collider.transform))
				{
					CharacterCustomize characterCustomize = collider.gameObject.GetComponentElseParent<CharacterCustomize>();
					if(characterCustomize)
					{
						characterCustomize.SetCharacterColor(Color.green, true, greenCharacterForSeconds);
					}
				}
			}
		}
	}
}
