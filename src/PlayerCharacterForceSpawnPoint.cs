/*
 * A spawn point that runs the base spawn handling and then pushes the new character's body with a
 * force given in the spawn transform's local axes.
 */
using UnityEngine;

public class PlayerCharacterForceSpawnPoint : PlayerCharacterSpawnPoint
{
	[SerializeField]
	private Vector3 relativeForce;

	[SerializeField]
	private ForceMode forceMode;

	public override void OnPlayerCharacterSpawned(PlayerCharacter playerCharacter)
	{
		base.OnPlayerCharacterSpawned(playerCharacter);
		if (playerCharacter)
		{
			PlayerCharacterMovement playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();
			if (playerCharacterMovement)
			{
				// TransformVector turns relativeForce from the spawn transform's local space into
				// world space, so the push follows that point's rotation and scale.
				playerCharacterMovement.AddForceToBody(GetSpawnTransform().TransformVector(relativeForce), forceMode);
			}
		}
	}
}
