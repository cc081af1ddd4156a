/*
 * Every half second, looks for an AmbientTrigger around the camera and pushes its ambient colour,
 * day-night light choice, directional light override and fog overrides for this camera's player.
 * These go to the ambient manager, the day-night cycle and the weather system. Without a trigger,
 * the default ambient is shown, the day-night light is shown, and both fog overrides are switched
 * off. Nothing is sent until the camera has a player controller.
 */
using UnityEngine;

public class GameplayCameraAmbient : MonoBehaviour
{
    private const float AmbientCheckInterval = 0.5f;

    private float ambientTime = 0.0f;
    private PlayerAmbientManager ambientManager = null;
    private GameplayCamera gameplayCamera = null;
    private DayNightCycle dayNightCycle = null;
    private WeatherSystem weatherSystem = null;

    /// <summary>
    /// Holds at most 30 overlaps; any further colliders are not returned by the query.
    /// </summary>
    private readonly Collider[] overlapColliderBuffer = new Collider[30];

    private void Awake()
    {
        ambientManager = UnitySingleton<PlayerAmbientManager>.Instance;
        dayNightCycle = DayNightCycle.Instance;
        gameplayCamera = GetComponent<GameplayCamera>();
        weatherSystem = UnitySingleton<WeatherSystem>.Instance;
    }

    private void Update()
    {
        float time = Time.time;
        if ((time - ambientTime) >= AmbientCheckInterval)
        {
            // The timer advances even when the early returns below skip the check, so the next
            // attempt waits another half second.
            ambientTime = time;

            if( !ambientManager
                || !gameplayCamera )
            {
                return;
            }

            if (gameplayCamera.GetPlayerController() is null)
            {
                return;
            }

            // A 1-unit sphere at the camera over all layers, triggers included. The first collider
            // whose lookup yields a trigger wins, in the order the query returns them.
            int overlapCount = Physics.OverlapSphereNonAlloc(transform.position, 1.0f, overlapColliderBuffer, int.MaxValue, QueryTriggerInteraction.Collide);
            AmbientTrigger ambientTrigger = null;
            for (int i = 0; i < overlapCount; i++)
            {
                Collider collier = overlapColliderBuffer[i];
                if(collier)
                {
                    ambientTrigger = collier.GetComponentElseParent<AmbientTrigger>();
                    if(ambientTrigger)
                    {
                        break;
                    }
                }
            }

            // check ambient
            bool bUseDayNightCycleLight = true;
            // These defaults apply when no trigger is found: no fog distance or colour override
            // and no directional light override.
            bool bUseOverrideFogDistance = false;
            float overrideFogDistance = 0.0f;
            float overrideFogDistanceBlend = 0.0f;
            Light overrideDirectional = null;
            bool bOverrideFogColor = false;
            Color overrideFogColor = Color.white;
            if (ambientTrigger)
            {
                ambientManager.Show(gameplayCamera.GetPlayerController(), ambientTrigger.GetAmbientColor());

                //use day night cycle light
                bUseDayNightCycleLight = ambientTrigger.IsUseDayNightCycleLight();
                bUseOverrideFogDistance = ambientTrigger.IsOverrideFogDistance();
                overrideFogDistance = ambientTrigger.GetOverrideFogDistance();
                overrideFogDistanceBlend = ambientTrigger.GetOverrideFogBlend();
                overrideDirectional = ambientTrigger.GetOverrideDirectionalLight();
                bOverrideFogColor = ambientTrigger.IsOverrideFogColor();
                overrideFogColor = ambientTrigger.GetOverrideFogColor();
            }
            else
            {
                ambientManager.ShowDefault(gameplayCamera.GetPlayerController());
            }

            if (dayNightCycle && gameplayCamera.GetPlayerController())
            {
                if (bUseDayNightCycleLight)
                {
                    dayNightCycle.Show(gameplayCamera.GetPlayerController());
                }
                else
                {
                    dayNightCycle.Hide(gameplayCamera.GetPlayerController());
                }

                // Outside a trigger, the override light passed here is null.
                dayNightCycle.SetOverrideLight(gameplayCamera.GetPlayerController(), overrideDirectional);
            }

            // The fog-colour overrides call dayNightCycle here, so this block checks it for null
            // as well.
            if(!(weatherSystem is null))
            {
                // The on or off flag is sent on every check so that leaving a trigger turns the
                // override off. Distance and blend are sent only while it is on.
                weatherSystem.SetUseOverrideFogDistance(gameplayCamera.GetPlayerController(), bUseOverrideFogDistance);
                if (bUseOverrideFogDistance)
                {
                    weatherSystem.SetOverrideFogDistance(gameplayCamera.GetPlayerController(), overrideFogDistance, overrideFogDistanceBlend);
                }

                if (dayNightCycle)
                {
                    dayNightCycle.SetUseOverrideFogColor(gameplayCamera.GetPlayerController(), bOverrideFogColor);
                    if (bOverrideFogColor)
                    {
                        dayNightCycle.SetOverrideFogColor(gameplayCamera.GetPlayerController(), overrideFogColor);
                    }
                }
            }
        }
    }
}
