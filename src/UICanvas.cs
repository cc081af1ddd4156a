/*
 * Canvas wrapper that caches its Canvas and CanvasGroup in Awake and fetches them again on demand
 * in SetInteractable and SetCamera, so both calls still work before Awake has run. SetInteractable
 * sets the group's interactable flag. SetCamera puts the canvas into camera screen space and keeps
 * its RectTransform layout.
 */
using UnityEngine;

[RequireComponent(typeof(Canvas))]
[RequireComponent(typeof(CanvasGroup))]
public class UICanvas : UIElement, IUICanvas
{
    protected CanvasGroup canvasGroup;
    protected Canvas canvas;

    protected override void Awake()
    {
        base.Awake();

        if (!canvasGroup)
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        if (!canvas)
        {
            canvas = GetComponent<Canvas>();
        }
    }

    public void SetInteractable(bool bInteractable)
    {
        if (!canvasGroup)
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        if (canvasGroup)
        {
            canvasGroup.interactable = bInteractable;
        }
    }

    public void SetCamera(Camera camera)
    {
        if (!canvas)
        {
            canvas = GetComponent<Canvas>();
        }

        // The anchors and offsets are read before the render mode changes and written back
        // afterwards, so the rect ends with the layout it had before. With a null camera or
        // canvas, the same values are simply written back unchanged.
        var rectTransform = GetComponent<RectTransform>();
        if (rectTransform)
        {
            var anchorMin = rectTransform.anchorMin;
            var anchorMax = rectTransform.anchorMax;
            var offsetMin = rectTransform.offsetMin;
            var offsetMax = rectTransform.offsetMax;
            if (canvas && camera)
            {
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = camera;
                canvas.planeDistance = 3;
            }

            rectTransform.anchorMin = anchorMin;
            rectTransform.anchorMax = anchorMax;
            rectTransform.offsetMin = offsetMin;
            rectTransform.offsetMax = offsetMax;
        }
    }
}
