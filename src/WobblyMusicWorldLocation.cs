/*
 * Tells the MusicManager singleton that play has entered this object's configured world location
 * when the first local player arrives, and that it has left when the last local player goes. Awake
 * moves the object to the Audio layer.
 */
using UnityEngine;

public class WobblyMusicWorldLocation : WobblyPlayerCharacterTrigger
{
    [SerializeField] private MusicManager.MusicWorldLocation worldLocation;

    protected override void Awake()
    {
        base.Awake();

        gameObject.layer = LayerMask.NameToLayer("Audio");
    }

    protected override void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnFirstLocalPlayerEnter(playerCharacter);

        UnitySingleton<MusicManager>.Instance.InsideWorldLocation(worldLocation);
    }

    protected override void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLastLocalPlayerExit(playerCharacter);

        UnitySingleton<MusicManager>.Instance.OutsideWorldLocation(worldLocation);
    }
}
