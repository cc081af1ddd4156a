using UnityEngine;

/// <summary>
/// Renders a 3D arrow into a texture that the job UI shows. The arrow points from the local
/// player towards the target a job gave it, as seen from that player's camera.
/// </summary>
public class CameraArrow : MonoBehaviour
{
    public static CameraArrow Instance { get; private set; }

    [SerializeField]
    private Camera arrowCamera;

    [Tooltip("The arrow model, pointing along its forward axis, in front of the arrow camera")]
    [SerializeField]
    private Transform arrowTransform;

    [SerializeField]
    private int textureSize = 256;

    private RenderTexture renderTexture;
    private PlayerController playerController;
    private Transform target;

    private void Awake()
    {
        Instance = this;

        renderTexture = new RenderTexture(textureSize, textureSize, 16);
        if (arrowCamera)
        {
            arrowCamera.targetTexture = renderTexture;
        }

        UpdateArrowVisible();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        if (arrowCamera)
        {
            arrowCamera.targetTexture = null;
        }

        renderTexture.Release();
        Destroy(renderTexture);
    }

    /// <summary>
    /// Points the arrow at target for a local player; a null target hides it if that player's
    /// arrow is showing.
    /// </summary>
    public void SetArrowTarget(PlayerController playerController, Transform target)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        if (target)
        {
            this.playerController = playerController;
            this.target = target;
        }
        else if (this.playerController == playerController)
        {
            this.playerController = null;
            this.target = null;
        }

        UpdateArrowVisible();
    }

    public RenderTexture GetRenderTexture()
    {
        return renderTexture;
    }

    private void LateUpdate()
    {
        if (!target || !playerController || !arrowTransform)
        {
            return;
        }

        Transform playerTransform = playerController.GetPlayerTransform();
        GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
        if (!playerTransform || !gameplayCamera)
        {
            return;
        }

        // The direction in the player's camera space, so the arrow turns as the view turns.
        Vector3 direction = Quaternion.Inverse(gameplayCamera.transform.rotation) * (target.position - playerTransform.position);
        if (direction.sqrMagnitude > 0.0f)
        {
            arrowTransform.localRotation = Quaternion.LookRotation(direction);
        }
    }

    private void UpdateArrowVisible()
    {
        if (arrowTransform)
        {
            arrowTransform.gameObject.SetActive(target);
        }
    }
}
