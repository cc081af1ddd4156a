/*
 * Trash-dispenser canvas that owns a round-start prompt. It force-hides the prompt on Awake and
 * forwards show-with-text and hide requests to it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class UIPlayerBasedTrashDispensorCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private UIPlayerBasedTrashDispensorRoundStartPrompt roundStartPrompt;

    protected override void Awake()
    {
        base.Awake();

        roundStartPrompt?.ForceHide();
    }

    public void ShowRoundStartPrompt(string promptText)
    {
        roundStartPrompt?.Show(promptText);
    }

    public void HideRoundStartPrompt()
    {
        roundStartPrompt?.Hide();
    }
}
