/*
 * On interaction, forwards the toggle request to a Shower on the same GameObject and does nothing
 * if there is none.
 */
using UnityEngine;

public class ShowerInteract : ActionInteract
{
    protected override void OnInteract(PlayerController playerController)
    {
        Shower shower = GetComponent<Shower>();

        if (shower)
        {
            shower.ToggleShower(playerController);
        }
    }
}
