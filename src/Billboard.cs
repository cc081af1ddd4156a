/*
 * Keeps this object turned toward every gameplay camera just before that camera renders. On enable
 * it hooks the pre-render event of cameras that already exist and registers for cameras assigned
 * or unassigned later. On disable it undoes both. Because the rotation is set per camera in that
 * camera's pre-render callback, each split-screen view sees the object facing it.
 */
using UnityEngine;

/// <summary>
/// Turns game object to face the camera
/// </summary>
public class Billboard : MonoBehaviour
{
    [SerializeField]
    private bool bVertical;

    private GameplayCameraManager cameraManager;

    private void Awake()
    {
        cameraManager = GameplayCameraManager.Instance;
    }

    private void OnEnable()
    {
        if (cameraManager)
        {
            cameraManager.IterateGameplayCameras(OnGameplayCameraSpawned);

            cameraManager.onCameraAssigned.AddCallback(OnGameplayCameraSpawned);
            cameraManager.onCameraUnassigned.AddCallback(OnGameplayCameraDespawned);
        }
    }

    private void OnDisable()
    {
        if (cameraManager)
        {
            cameraManager.IterateGameplayCameras(OnGameplayCameraDespawned);

            cameraManager.onCameraAssigned.RemoveCallback(OnGameplayCameraSpawned);
            cameraManager.onCameraUnassigned.RemoveCallback(OnGameplayCameraDespawned);
        }
    }

    private void OnGameplayCameraSpawned(GameplayCamera gameplayCamera)
    {
        if (gameplayCamera)
        {
            gameplayCamera.onPreRender += OnPreGameplayCameraRender;
        }
    }

    private void OnGameplayCameraDespawned(GameplayCamera gameplayCamera)
    {
        if(gameplayCamera)
        {
            gameplayCamera.onPreRender -= OnPreGameplayCameraRender;
        }
    }

    private void OnPreGameplayCameraRender(GameplayCamera camera)
    {
		// Uses the negated camera forward rather than the direction to the camera, so the object
		// lies parallel to the view plane wherever it sits on screen.
		transform.forward = -camera.transform.forward;

        if (bVertical)
        {
            // Zeroing local pitch and roll leaves only yaw, so the object stays upright. For
            // example, a camera tilted 30° down still yields x = 0.
            Vector3 euler = transform.localEulerAngles;
            euler.x = 0.0f;
            euler.z = 0.0f;
            transform.localEulerAngles = euler;
        }
    }
}
