/*
 * Shows up to four players on ranked podium spots, highest score first, spawning one each second.
 * SpawnPlayers starts a coroutine that sorts the results and hands each of the top four to
 * SpawnPlayerCharacter. That method asks the player's controller for a server-side character at
 * the matching spawn transform. The spawn callback ragdolls the character, blocks its transform
 * input and starts a short per-character routine. That routine wakes the character, turns it
 * toward faceTransform and simulates a button press. Results beyond the fourth are ignored.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class ArcadeWin : MonoBehaviour
{
    [SerializeField]
    private Transform firstPlacePlayerSpawnTransform;
    [SerializeField]
    private Transform secondPlacePlayerSpawnTransform;
    [SerializeField]
    private Transform thirdPlacePlayerSpawnTransform;
    [SerializeField]
    private Transform fourthPlacePlayerSpawnTransform;
    [SerializeField]
    private Transform faceTransform;

    public void SpawnPlayers(List<KeyValuePair<PlayerController, ArcadeScoreboardPlayerResult>> results)
    {
        StartCoroutine(SpawnPlayersCoroutine(results));
    }

    private IEnumerator SpawnPlayersCoroutine(List<KeyValuePair<PlayerController, ArcadeScoreboardPlayerResult>> results)
    {
        // Sorts the caller's list in place, highest score first. Element 0 goes to the first-place
        // spawn, element 1 to second, and so on.
        results.Sort((KeyValuePair<PlayerController, ArcadeScoreboardPlayerResult> lhs, KeyValuePair<PlayerController, ArcadeScoreboardPlayerResult> rhs) =>
        {
            // Comparing rhs against lhs gives descending order. For scores 3 and 7, the entry with
            // 7 sorts first and takes first place.
            return rhs.Value.score.CompareTo(lhs.Value.score);
        });
        // With fewer than four results the missing places are skipped, but every one-second wait
        // still runs.
        if (results.Count > 0)
        {
            SpawnPlayerCharacter(results[0].Key, firstPlacePlayerSpawnTransform);
        }
        
        // One second between places, so fourth place appears about three seconds after first.
        yield return new WaitForSeconds(1f);
        
        if (results.Count > 1)
        {
            SpawnPlayerCharacter(results[1].Key, secondPlacePlayerSpawnTransform);
        }
        
        yield return new WaitForSeconds(1f);
        
        if (results.Count > 2)
        {
            SpawnPlayerCharacter(results[2].Key, thirdPlacePlayerSpawnTransform);
        }

        yield return new WaitForSeconds(1f);
        if (results.Count > 3)
        {
            SpawnPlayerCharacter(results[3].Key, fourthPlacePlayerSpawnTransform);
        }
    }

    private void SpawnPlayerCharacter(PlayerController controller, Transform spawn)
    {
        // Unity's bool check treats destroyed objects as false. A missing spawn point or a
        // destroyed controller skips that place without error.
        if (!spawn || !controller)
        {
            return;
        }

        controller.ServerSpawnPlayerCharacter(delegate (PlayerCharacter playerCharacter)
        {
            if (playerCharacter)
            {
                var physicsController = playerCharacter.GetRagdollController();
                if (physicsController)
                {
                    physicsController.Ragdoll();
                }
                var controllerInputManager = controller.GetPlayerControllerInputManager();
                if (controllerInputManager)
                {
                    // Input is disabled with this component passed as the owner, and nothing in
                    // this class turns it back on.
                    controllerInputManager.DisablePlayerTransformInput(this);
                }
                StartCoroutine(PlayerCharacterAnimation(spawn, playerCharacter));
            }
        }, spawn.position, spawn.rotation, true);
    }

    private IEnumerator PlayerCharacterAnimation(Transform spawn, PlayerCharacter playerCharacter)
    {
        // The character lies ragdolled for two seconds before it is woken.
        yield return new WaitForSeconds(2f);

        // Checked again after each wait because the character may have been destroyed while the
        // coroutine was suspended.
        if (playerCharacter)
        {
            var physicsController = playerCharacter.GetRagdollController();
            if (physicsController)
            {
                physicsController.Wakeup(false);
            }
            var movement = playerCharacter.GetPlayerCharacterMovement();
            if (movement && faceTransform)
            {
                // Only the yaw of faceTransform is used, so a tilted face marker does not tilt the
                // character.
                movement.SetRotation(faceTransform.eulerAngles.y, -90f);
            }
        }

        // A further one-second pause separates waking and turning from the simulated button input.
        yield return new WaitForSeconds(1f);

        if (playerCharacter)
        {
            var movement = playerCharacter.GetPlayerCharacterMovement();
            if (movement)
            {
                movement.SimulateButtons(true, true, false, false);
            }
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.blue;
        if (firstPlacePlayerSpawnTransform)
        {
            // The one-unit cube is raised by half a unit, so it sits on top of the spawn point
            // instead of being centred on it.
            Gizmos.DrawWireCube(firstPlacePlayerSpawnTransform.position + Vector3.up * 0.5f, Vector3.one);
        }
        if (secondPlacePlayerSpawnTransform)
        {
            Gizmos.DrawWireCube(secondPlacePlayerSpawnTransform.position + Vector3.up * 0.5f, Vector3.one);
        }
        if (thirdPlacePlayerSpawnTransform)
        {
            Gizmos.DrawWireCube(thirdPlacePlayerSpawnTransform.position + Vector3.up * 0.5f, Vector3.one);
        }
        if (fourthPlacePlayerSpawnTransform)
        {
            Gizmos.DrawWireCube(fourthPlacePlayerSpawnTransform.position + Vector3.up * 0.5f, Vector3.one);
        }

    }

}
