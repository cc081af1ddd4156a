/*
 * Drives a seated toilet. While a player occupies the attached ActionEnterExitInteract, the server
 * makes that player's character fart at random intervals with a random pitch, and a flush sound
 * plays when the seat is vacated. The component is disabled at network start and is enabled only
 * while there is a driver, so Update runs only while the seat is occupied.
 */
using HawkNetworking;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]

public class Toilet : HawkNetworkBehaviour
{
    [SerializeField][EventRef] private string toiletFlushSound = "event:/Objects/Objects_ToiletFlush";
    [SerializeField]
    private bool bEcho = false;

    private ActionEnterExitInteract actionInteract;

    private const float TimeTillNextFartMin = 3f;
    private const float TimeTillNextFartMax = 6f;

    private const float FartPitchMin = -10f;
    private const float FartPitchMax = 5f;

    private float time = 0f;
    private float rndTime = 0f;

    protected override void Awake()
    {
        base.Awake();
        actionInteract = GetComponent<ActionEnterExitInteract>();
        if (actionInteract)
        {
            actionInteract.onDriverChanged += OnDriverChanged;
        }

        rndTime = GetRndNextTime();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        enabled = false;
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // The controller converts to true when present, so this enables Update when a player sits
        // down and disables it when they leave.
        enabled = currentDriver;

        if (!currentDriver)
        {
            PlayToiletFlushOneShot();
        }
    }

    private void PlayToiletFlushOneShot()
    {
        if (toiletFlushSound != null && toiletFlushSound.Length > 0)
        {
            RuntimeManager.PlayOneShotAttached(toiletFlushSound, gameObject);
        }
    }

    void Update()
    {
        if (!actionInteract ||
            networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // time is not reset when a player sits down, so if the seat has been empty for longer than
        // rndTime, the first fart comes on the first server frame after sitting.
        if (Time.time - time >= rndTime)
        {
            time = Time.time;
            // A fresh delay between 3 and 6 seconds is drawn each time the check fires, so after
            // the first fart the next ones are never closer than 3 seconds apart.
            rndTime = GetRndNextTime();

            PlayerController controller = actionInteract.GetDriverController();
            if (controller)
            {
                PlayerCharacter playerCharacter = controller.GetPlayerCharacter();
                if (playerCharacter)
                {
                    PlayerCharacterSound playerSound = playerCharacter.GetPlayerCharacterSound();
                    if (playerSound)
                    {
                        // Pitch is drawn anew for each fart, anywhere from -10 to 5.
                        float pitch = Random.Range(FartPitchMin, FartPitchMax);
                        playerSound.PlayFart(pitch, bEcho, true);
                    }
                }
            }
        }
    }

    private float GetRndNextTime()
    {
        return Random.Range(TimeTillNextFartMin, TimeTillNextFartMax);
    }
}
