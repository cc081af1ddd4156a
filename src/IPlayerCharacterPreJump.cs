/*
 * Decides whether a character may jump, given the collider it is standing on.
 */
using UnityEngine;

public interface IPlayerCharacterPreJump
{
    bool IsPlayerAllowedToJump(PlayerCharacter playerCharacter, Collider standingOnCollider);
}
