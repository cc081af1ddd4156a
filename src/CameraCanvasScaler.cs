using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// CanvasScaler that sizes against the camera viewport rather than the full screen.
/// </summary>
public class CameraCanvasScaler : CanvasScaler
{
    private const float kLogBase = 2f;

    private Canvas canvas;

    protected override void OnEnable()
    {
        // Cached before base.OnEnable, which may already run the scale handling that reads it.
        canvas = GetComponent<Canvas>();

        base.OnEnable();

        if (Application.isPlaying)
        {
            if (GameplayCameraManager.Instance)
            {
                GameplayCameraManager.Instance.onCameraAssigned.AddCallback(OnCameraChanged);
                GameplayCameraManager.Instance.onCameraUnassigned.AddCallback(OnCameraChanged);
            }

            GameInstance.onScreenSizeChanged += OnScreenSizeChanged;
            SaveGameManager.onApplySettings += OnApplySettings;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (Application.isPlaying)
        {
            // Uses InstanceExists so that disabling during shutdown does not create the manager
            // again.
            if (GameplayCameraManager.InstanceExists)
            {
                GameplayCameraManager.Instance.onCameraAssigned.RemoveCallback(OnCameraChanged);
                GameplayCameraManager.Instance.onCameraUnassigned.RemoveCallback(OnCameraChanged);
            }

            // Static events must be unsubscribed here, or destroyed scalers stay referenced.
            GameInstance.onScreenSizeChanged -= OnScreenSizeChanged;
            SaveGameManager.onApplySettings -= OnApplySettings;
        }
    }

    private void OnScreenSizeChanged(Vector2 resolution)
    {
    }

    private void OnApplySettings()
    {
    }

    private void OnCameraChanged(GameplayCamera camera)
    {
    }

    //use same code form CanvasScaler, but replace resolution to current resolution values 
    protected override void HandleScaleWithScreenSize()
    {
        Vector2 screenSize = new Vector2(Screen.width, Screen.height);

        if (canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera != null)
        {
            // With a split-screen camera, the viewport fraction is used, e.g. a 1920 wide screen
            // with a half-width rect scales as 960.
            screenSize.x *= canvas.worldCamera.rect.width;
            screenSize.y *= canvas.worldCamera.rect.height;
        }

        float scaleFactor = 0;
        switch (m_ScreenMatchMode)
        {
            case ScreenMatchMode.MatchWidthOrHeight:
                {
                    // We take the log of the relative width and height before taking the average.
                    // Then we transform it back in the original space.
                    // the reason to transform in and out of logarithmic space is to have better behavior.
                    // If one axis has twice resolution and the other has half, it should even out if widthOrHeight value is at 0.5.
                    // In normal space the average would be (0.5 + 2) / 2 = 1.25
                    // In logarithmic space the average is (-1 + 1) / 2 = 0
                    float logWidth = Mathf.Log(screenSize.x / m_ReferenceResolution.x, kLogBase);
                    float logHeight = Mathf.Log(screenSize.y / m_ReferenceResolution.y, kLogBase);
                    float logWeightedAverage = Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight);
                    // Example: a 1920x1080 reference on a 3840x1080 screen with match 0.5 gives
                    // logs of 1 and 0, so the scale is 2^0.5, about 1.41.
                    scaleFactor = Mathf.Pow(kLogBase, logWeightedAverage);
                    break;
                }
            case ScreenMatchMode.Shrink:
                // Shrink fills the screen on the larger axis; Expand keeps the whole reference
                // area visible.
                scaleFactor = Mathf.Max(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                break;
            case ScreenMatchMode.Expand:
                scaleFactor = Mathf.Min(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                break;
        }

        SetScaleFactor(scaleFactor);
        // Set every update, like the base CanvasScaler.
        SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
    }

    public void SetIsDirty(bool bIsDirty)
    {
    }
}//eo class
