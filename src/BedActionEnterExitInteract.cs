/*
 * Turns a generic enter and exit interaction into a bed. Entering or leaving sets the player
 * character's in-bed flag on the server. The parent's trampoline is turned off while any
 * controller is inside and turned back on when none is. Whether a player may enter, sees the
 * interact key or is locked depends on the permission to sleep and on the day and night cycle.
 * While IsDayFast is true the bed is locked to everyone except a character already in it.
 */
#region

using UnityEngine;

#endregion

[RequireComponent(typeof(BuyableHouseActionInteractEnterExitLock))]
public class BedActionEnterExitInteract : ActionEnterExitInteract
{
    protected override void OnPlayerEntered(PlayerController playerController)
    {
        base.OnPlayerEntered(playerController);

        if (networkObject.IsServer())
        {
            var playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                playerCharacter.SetIsInBed(true);
            }
        }

        //if there are players in a vehicle, disable jumping on bed
        if (GetControllersInVehicleCount() > 0)
        {
            // Runs on every peer, not just the server, so each peer disables its local trampoline.
            var trampoline = GetComponentInParent<Trampoline>();
            if (trampoline)
            {
                trampoline.enabled = false;
            }
        }
    }

    protected override void OnPlayerExited(PlayerController playerController)
    {
        base.OnPlayerExited(playerController);

        if (networkObject.IsServer())
        {
            var playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                playerCharacter.SetIsInBed(false);
            }
        }

        // Re-enables the trampoline only once the last controller has left.
        if (GetControllersInVehicleCount() <= 0)
        {
            var trampoline = GetComponentInParent<Trampoline>();
            if (trampoline)
            {
                trampoline.enabled = true;
            }
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        return base.IsAvaliableToEnter(playerController);
    }

    public override string GetInteractString(PlayerController playerController)
    {
        // Checked first, so a player barred from sleeping sees this text even when the cycle would
        // allow sleep.
        if (!playerController.IsAllowedToSleep() || !DayNightCycle.InstanceExists)
        {
            return "Sleeping is disabled";
        }

        if (DayNightCycle.Instance && DayNightCycle.Instance.IsDayFast())
        {
            return "You can only sleep at night";
        }

        return "Sleep";
    }

    public override bool IsInteractKeyDisplayed(PlayerController playerController)
    {
        // Hides the key when sleeping is barred, the cycle is missing, or IsDayFast is true.
        return base.IsInteractKeyDisplayed(playerController) &&
               playerController.IsAllowedToSleep() && DayNightCycle.Instance &&
               !DayNightCycle.Instance.IsDayFast();
    }

    protected override bool IsAvaliableToEnter_NoInteract(PlayerController playerController)
    {
        return base.IsAvaliableToEnter_NoInteract(playerController) && playerController.IsAllowedToSleep();
    }

    public override bool IsLocked(PlayerController playerController)
    {
        if (base.IsLocked(playerController))
        {
            return true;
        }

        if (playerController)
        {
            var playerCharacter = playerController.GetPlayerCharacter();
            // A sleeping character is locked regardless of the time of day, since this check comes
            // before the daytime rule.
            if (playerCharacter && playerCharacter.IsSleeping())
            {
                return true;
            }

            if (DayNightCycle.Instance && DayNightCycle.Instance.IsDayFast())
            {
                // During IsDayFast only a character already in bed is left unlocked.
                if (playerCharacter && playerCharacter.IsInBed())
                {
                    return false;
                }

                return true;
            }
        }

        // With no controller, or outside IsDayFast for an awake player, only the base lock
        // applies.
        return false;
    }
}
