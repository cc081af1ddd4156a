/*
 * Makes an AI ice cream truck play its horn on the first movement step and then about every 20 s.
 * It holds the truck still while someone occupies the prop shop interaction. The handler edits the
 * input right before the movement step, and it is removed when the AI component is destroyed. A
 * truck without PlayerVehicleRoadAI drops this component.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerVehicleRoadAIIceCreamTruck : MonoBehaviour
{
    [SerializeField]
    private ActionEnterExitInteract propShopActionInteract;

    // Server Only:
    private float time = 0f;
    /// <summary>
    /// Forces a honk on the first pre-simulate call, since time starts at 0.
    /// </summary>
    private bool bInital = false;

    private void Start()
    {
        PlayerVehicleRoadAI playerVehicleAI = GetComponent<PlayerVehicleRoadAI>();
        if(playerVehicleAI)
        {
            playerVehicleAI.onDestroy += OnAIRoadDestroy;

            PlayerVehicleRoadMovement playerVehicleMovement = GetComponent<PlayerVehicleRoadMovement>();
            if(playerVehicleMovement)
            {
                playerVehicleMovement.onPreSimulate += OnPreSimulate;
            }
        }
        else
        {
            Destroy(this);
        }
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    private void OnPreSimulate(ref VehicleRoadInput input)
    {
        // The ice cream truck will honk it's song every 20 secs
        if (Time.time - time >= 20f || !bInital)
        {
            time = Time.time;

            input.bHorn = true;

            bInital = true;
        }
        else
        {
            input.bHorn = false;
        }

        // A driver controller on the prop shop interaction stops the truck with the handbrake,
        // overriding the AI's acceleration.
        if(propShopActionInteract.GetDriverController())
        {
            input.bHandbrake = true;
            input.acceleration = 0f;
        }
    }

    private void OnAIRoadDestroy()
    {
        PlayerVehicleRoadMovement playerVehicleMovement = GetComponent<PlayerVehicleRoadMovement>();
        if(playerVehicleMovement)
        {
            playerVehicleMovement.onPreSimulate -= OnPreSimulate;
        }
    }
}
