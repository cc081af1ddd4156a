/*
 * Forwards a player's interaction to the linked whirlpool hat. Interaction is offered only when
 * the base checks pass and the hat reports itself available; a missing hat makes it unavailable.
 */
using UnityEngine;

public class AncientTrialArchaelogistHatMissionDialog : ActionInteract
{
    [SerializeField]
    private AncientTrialMissionWhirlPoolHat whirlPoolHat;

    protected override void OnInteract(PlayerController playerController)
    {
        if (whirlPoolHat)
        {
            whirlPoolHat.Interact(playerController);
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
        {
            return false;
        }

        return whirlPoolHat && whirlPoolHat.IsAvaliableToEnter();
    }
}
