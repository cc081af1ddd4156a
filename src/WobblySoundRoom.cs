/*
 * Reports each local player's entry to and exit from this trigger to WobblySoundRoomManager,
 * together with the configured sound room. Awake moves the object to the Audio layer.
 */
using UnityEngine;

public class WobblySoundRoom : WobblyPlayerCharacterTrigger
{
    [SerializeField] private SoundRoom soundRoom;

    protected override void Awake()
    {
        base.Awake();

        gameObject.layer = LayerMask.NameToLayer("Audio");
    }

    protected override void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerEnter(playerCharacter);

        WobblySoundRoomManager.PlayerEnterRoom(soundRoom, playerCharacter);
    }
    protected override void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerExit(playerCharacter);

        WobblySoundRoomManager.PlayerExitRoom(soundRoom, playerCharacter);
    }
}
