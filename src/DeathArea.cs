using UnityEngine;

/// <summary>
/// Simple MonoBehavior that kills any living player character that enters its trigger collider.
/// </summary>
[DisallowMultipleComponent]
public class DeathArea : MonoBehaviour
{
	private void OnTriggerEnter(Collider other)
	{
		// Matches colliders on child objects of a player character too.
		PlayerCharacter playerCharacter = other.GetComponentElseParent<PlayerCharacter>();
		if (playerCharacter && !playerCharacter.IsDead())
		{
			// Skipping dead players avoids killing the same character twice.
			playerCharacter.Kill(1f);
		}
	}
}
