/*
 * Drives a player's telescope view. Update pans a world panel with the look axes inside limits
 * computed in Awake, tints the sky, fog and stars from the day-night cycle, and derives a
 * visibility value that UpdateMission combines with the mission point's distance from the origin.
 * Show and Hide ignore repeat calls, switch gameplay input off and back on, play the start and
 * stop one-shots, and create or stop the looping movement and mission sound instances. The
 * interact button requests exit through the player's interactor.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;

public class UIPlayerBasedEffectsTelescope : UIPlayerBasedCanvas
{
    /// <summary>
    /// Scales look input into canvas units per second; with an axis of 1 the panel moves 1000 units
    /// each second.
    /// </summary>
    private const float Senitivity = 1000f;

    /// <summary>
    /// In the inspector this is the full world size. Awake turns it into the half-range pan limit,
    /// so the gizmo box differs between edit mode and play mode.
    /// </summary>
    [SerializeField]
    private Vector2 worldBounds = new Vector2(1920f, 1080f);

    [SerializeField]
    private RectTransform worldObject;

    [SerializeField]
    private Image backgroundImage;

    [SerializeField]
    private Image fogImage;

    [SerializeField]
    private GameObject objectsParent;

    [SerializeField]
    private RawImage starsImage;

    [SerializeField]
    private RectTransform missionPoint;

    [SerializeField, FMODUnity.EventRef]
    private string startLookingSound = "event:/Objects/Objects_2D_Telescope_StartLooking";

    [SerializeField, FMODUnity.EventRef]
    private string stopLookingSound = "event:/Objects/Objects_2D_Telescope_StopLooking";

    [SerializeField, FMODUnity.EventRef]
    private string lookingSound = "event:/Objects/Objects_2D_Telescope_Movement_Loop";

    [SerializeField, FMODUnity.EventRef]
    private string missionSound;

    private Image[] objectImages;

    private DayNightCycle dayNightCycle;

    private FMOD.Studio.EventInstance lookingInstance;

    private FMOD.Studio.EventInstance missionInstance;

    /// <summary>
    /// Ranges from 0 to 1 and is rebuilt each frame. It starts at 1, and fog, daytime and star
    /// fading can each lower it.
    /// </summary>
    private float visiblity;

    protected override void Awake()
    {
        base.Awake();

        if (objectsParent)
        {
            objectImages = objectsParent.GetComponentsInChildren<Image>();
        }

        // The canvas rect of this object defines how much of the world panel is visible at once.
        RectTransform selfRectTransform = GetComponent<RectTransform>();
        Vector2 screenRectBounds = new Vector2(selfRectTransform.rect.width, selfRectTransform.rect.height);

        // After this, worldBounds is the pan limit each way from the centred start: half of the world
        // size less the canvas rect. For example, 1920x1080 on a 1280x720 canvas leaves ±320 by ±180.
        worldBounds = (worldBounds - screenRectBounds) * 0.5f;
    }

    private void OnDestroy()
    {
        if (lookingInstance.isValid())
        {
            lookingInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            lookingInstance.release();
        }

        if (missionInstance.isValid())
        {
            missionInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            missionInstance.release();
        }
    }

    public override void Show()
    {
        // Returning early keeps repeat calls from replaying the start sound or disabling input
        // twice.
        if (IsShowing())
        {
            return;
        }

        base.Show();

        SetGameplayInputEnabled(false);

        // The day-night cycle is fetched here, so sky, fog and stars are not updated until the
        // first Show.
        dayNightCycle = DayNightCycle.Instance;

        if (worldObject)
        {
            // Each look starts centred at the origin of the pan range.
            worldObject.localPosition = Vector3.zero;
        }

        if(!string.IsNullOrEmpty(startLookingSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(startLookingSound);
        }

        // A handle left valid from an earlier Show is reused rather than stacked with a second
        // loop.
        if(!lookingInstance.isValid())
        {
            lookingInstance = FMODUnity.RuntimeManager.CreateInstance(lookingSound);
            lookingInstance.start();
        }

        if (!missionInstance.isValid()
            && !string.IsNullOrEmpty(missionSound))
        {
            missionInstance = FMODUnity.RuntimeManager.CreateInstance(missionSound);
            missionInstance.start();
        }
    }

    public override void Hide()
    {
        if (!IsShowing())
        {
            return;
        }

        base.Hide();

        SetGameplayInputEnabled(true);

        if (!string.IsNullOrEmpty(stopLookingSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(stopLookingSound);
        }

        if (lookingInstance.isValid())
        {
            lookingInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            lookingInstance.release();
            // Clearing the handle makes isValid false, so the next Show creates a fresh instance.
            lookingInstance.clearHandle();
        }

        if (missionInstance.isValid())
        {
            missionInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            missionInstance.release();
            missionInstance.clearHandle();
        }
    }

    private void Update()
    {
        if (worldObject)
        {
            Player player = GetRewiredPlayer();

            if (player != null)
            {
                Vector2 inputMovement = player.GetAxis2D("LookDeltaX", "LookDeltaY");

                Vector3 position = worldObject.localPosition;
                // Scaling by deltaTime makes the speed independent of frame rate; at 60 fps an
                // axis of 1 moves about 16.7 units in a frame.
                Vector3 offset = new Vector3(inputMovement.x, inputMovement.y) * Time.deltaTime * Senitivity;

                position += offset;

                // Clamping against the limits from Awake keeps the world panel covering the
                // canvas.
                position.x = Mathf.Clamp(position.x, -worldBounds.x, worldBounds.x);
                position.y = Mathf.Clamp(position.y, -worldBounds.y, worldBounds.y);

                worldObject.localPosition = position;

                if (lookingInstance.isValid())
                {
                    // The per-frame movement size drives the loop's Speed parameter, so the
                    // parameter is 0 while the view is still.
                    lookingInstance.setParameterByName("Speed", offset.magnitude);
                }

                if (player.GetButtonDown("ActionEnterExitInteract"))
                {
                    if (playerController)
                    {
                        PlayerControllerInteractor controllerInteractor = playerController.GetPlayerControllerInteractor();

                        if (controllerInteractor)
                        {
                            controllerInteractor.ForceRequestExit();
                        }
                    }
                }
            }
        }

        if (dayNightCycle)
        {
            if (backgroundImage)
            {
                backgroundImage.color = dayNightCycle.GetCurrentSkyBoxTint();
            }

            visiblity = 1f;

            if (fogImage)
            {
                float fogEnd = RenderSettings.fogEndDistance;

                // The fog end distance is clamped to 300–2000 and mapped to fog opacity. For
                // example, 1150 gives alpha 1 − 850/1700 = 0.5, and 300 or less gives fully opaque
                // fog.
                fogEnd = Mathf.Clamp(fogEnd, 300, 2000);

                float alpha = 1f - (((fogEnd - 300f) / 1700f));
                float alphaInverse = 1f - alpha;

                // Denser fog lowers visibility: with alpha 0.5, visibility is capped at 0.5.
                if (visiblity > alphaInverse)
                {
                    visiblity = alphaInverse;
                }

                Color fogColor = RenderSettings.fogColor;
                fogColor.a = alpha;

                fogImage.color = fogColor;
            }

            // During the day, stars and sky objects are hidden and visibility drops to 0.
            if (dayNightCycle.IsDayFast())
            {              
                if (starsImage)
                {
                    starsImage.enabled = false;
                }

                for (int i = 0; i < objectImages.Length; i++)
                {
                    objectImages[i].enabled = false;
                }

                visiblity = 0f;
            }
            else
            {
                float timeOfDay = dayNightCycle.GetTimeOfDay();
                float alpha = 0f;

                // Stars fade in from 180 to 270 and out from 270 to 360, and stay at 0 elsewhere.
                // For example, 225 gives 0.5 and 315.5 gives 1 − 44.5/89 = 0.5.
                if (timeOfDay > 180 && timeOfDay <= 270)
                {
                    alpha = (timeOfDay - 180f) / 90f;
                }
                else if (timeOfDay > 270 && timeOfDay <= 360)
                {
                    float fadeOutProgress = (timeOfDay - 271f) / 89f;
                    alpha = 1 - fadeOutProgress;
                }

                // Visibility takes the smaller of the fog cap and the star alpha.
                if (alpha < visiblity)
                {
                    visiblity = alpha;
                }

                if (starsImage)
                {
                    Color starsColor = starsImage.color;

                    starsColor.a = alpha;

                    starsImage.color = starsColor;
                    starsImage.enabled = true;
                }

                for (int i = 0; i < objectImages.Length; i++)
                {
                    Color objColor = objectImages[i].color;

                    objColor.a = alpha;

                    objectImages[i].color = objColor;
                    objectImages[i].enabled = true;
                }
            }
        }

        UpdateMission();
    }

    private void UpdateMission()
    {
        if (!missionInstance.isValid())
        {
            return;
        }

        // The mission point's world x and y are measured against the origin, not against the
        // screen centre.
        Vector3 missionScreenPosition = missionPoint.transform.position;
        Vector2 missionPointScreen = new Vector2(missionScreenPosition.x, missionScreenPosition.y);
        float distanceToCenterScreen = missionPointScreen.magnitude;
        float distanceParam = 0f;

        // The distance maps to a proximity value. It is 1 within 0.5 and falls linearly to 0 at
        // 10. For example, 5.25 gives 1 − 4.75/9.5 = 0.5.
        if (distanceToCenterScreen <= 0.5f)
        {
            distanceParam = 1f;
        }
        else if(distanceToCenterScreen < 10f)
        {
            distanceParam = 1f - (distanceToCenterScreen - 0.5f) / (10f - 0.5f);
        }

        // Proximity is scaled by twice the visibility, so the parameter reaches 2 only when the
        // point is centred and visibility is 1.
        missionInstance.setParameterByName("2D_XY_Point", distanceParam * (visiblity * 2f));
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.green;

        // The box uses worldBounds directly as its size, which matches the meaning that field has
        // at the moment of drawing.
        Gizmos.DrawWireCube(transform.position, worldBounds);
    }
}
