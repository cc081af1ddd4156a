/*
 * Online play page. It keeps the only-friends checkbox in step with SaveOptionsData.bOnlyFriends:
 * Awake subscribes to checkbox changes, which write the saved flag, and Show reads the saved flag
 * back into the checkbox. Host and search each first run the save-slot selection flow and act in
 * its callback. Host starts play on WobblyIsland with true as the first argument, while search
 * hides the play canvas and shows the lobby selection canvas. Back switches the parent canvas to
 * pickPage.
 */
using UnityEngine;

public class UIPlayOnline : UIPlayPage
{
    [SerializeField] private UIPlayPage pickPage = null;
    [SerializeField] private UIButtonCheckbox onlyFriendsCheckbox = null;

    protected override void Awake()
    {
        base.Awake();

        if (onlyFriendsCheckbox)
        {
            // The subscription is made in Awake, which runs once per instance, so the handler is
            // attached a single time.
            onlyFriendsCheckbox.onCheckboxUpdated += OnlyFriendsCheckboxUpdated;
        }
    }

    private void OnlyFriendsCheckboxUpdated(bool bChecked)
    {
        SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
        if (optionsData != null)
        {
            // Changes are dropped when no options data is loaded.
            optionsData.bOnlyFriends = bChecked;
        }
    }

    public override void Show()
    {
        base.Show();

        SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
        if (optionsData != null && onlyFriendsCheckbox)
        {
            // This runs on every Show, so the checkbox reflects the saved value each time the page
            // appears.
            onlyFriendsCheckbox.SetChecked(optionsData.bOnlyFriends);
        }
    }

    public void OnHostButtonClicked()
    {
        // The play call runs only in the callback passed to the slot selection flow.
        UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem_HostOwnIfTutorial(
            () =>
            {
                if (UnitySingleton<GameInstance>.Instance)
                {
                    UnitySingleton<GameInstance>.Instance.Play(true, LoadScene.WobblyIsland);
                }
            }
        );
    }

    public void OnSearchGamesClicked()
    {
        UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem_HostOwnIfTutorial(
            () =>
            {
                // The play canvas is hidden before the lobby selection canvas is shown.
                UnitySingleton<UIPlayCanvas>.Instance.Hide();
                UnitySingleton<LobbySelectCanvas>.Instance?.Show();
            }
        );
    }

    public void OnBackButtonClicked()
    {
        SetActivePage(pickPage);
    }
}
