/*
 * A sign-in prompt that locks ConstantEventSystem input while open and shows only the text entries
 * whose platform matches the running platform.
 */
using Triangle;
using UnityEngine;

public class UISignInPrompt : UIElement
{
    [SerializeField] UISignInPromptData[] promptDatas = null;

    public override void Show()
    {
        if (IsShowing())
        {
            return;
        }

        base.Show();
        UnitySingleton<ConstantEventSystem>.Instance.LockInput(this);

        RuntimePlatform platform = Application.platform;
        ShowPlatformText(platform);
    }
    public override void Hide()
    {
        base.Hide();

        // Unlocking is skipped when no ConstantEventSystem instance exists, unlike Show, which
        // uses Instance directly.
        if (UnitySingleton<ConstantEventSystem>.InstanceExists)
        {
            UnitySingleton<ConstantEventSystem>.Instance.UnlockInput(this);
        }
    }

    public void ShowPlatformText(RuntimePlatform platform)
    {
        if(promptDatas != null)
        {
            for (int i = 0; i < promptDatas.Length; i++)
            {
                if (promptDatas[i].text)
                {
                    // Example: on WindowsPlayer, only entries tagged WindowsPlayer stay active and
                    // all others are hidden.
                    promptDatas[i].text.gameObject.SetActive(promptDatas[i].platform == platform);
                }
            }
        }
    }
}
