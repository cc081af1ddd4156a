/*
 * Passes notification calls on to one serialized prompt and hides it on Awake; IsPromptShowing
 * returns false when no prompt is assigned.
 */
using UnityEngine;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateNewIfNotExists, true, "Prefabs/UI/Notification-Canvas", false, true)]
public class UINotificationCanvas : UICanvas
{
    [SerializeField] private UINotificationPrompt notificationPrompt;

    /// <summary>
    /// Calls base.Awake and then hides the prompt.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        // ?. on a UnityEngine.Object skips Unity's destroyed-object check, unlike the bool test in
        // IsPromptShowing.
        notificationPrompt?.ForceHide();
    }

    public void ShowPrompt(string text)
    {
        notificationPrompt?.ShowPrompt(text);
    }

    public void HidePrompt(float delayTime = 0.0f)
    {
        notificationPrompt?.Hide(delayTime);
    }

    public bool IsPromptShowing()
    {
        bool bShowing = false;

        if (notificationPrompt)
        {
            bShowing = notificationPrompt.IsShowing();
        }

        return bShowing;
    }
}
