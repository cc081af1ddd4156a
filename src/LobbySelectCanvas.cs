/*
 * Lists joinable network lobbies as buttons and wires their controller navigation. Show calls
 * RefreshLobbies, which clears the old buttons, shows the loading indicator and asks
 * HawkNetworkManager for lobbies. The manager's onLobbiesUpdated event, subscribed only while the
 * canvas is enabled, brings the list to OnLobbiesUpdated. That handler sorts the list and builds a
 * button for each lobby that passes the version and player filters. It then links the buttons,
 * Back and Refresh with explicit navigation and hides the indicator; lobbyButtons holds every
 * button built since the last clear.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LobbySelectCanvasInstance : UnitySingleton<LobbySelectCanvas>
{

}

[UnitySingleton(UnitySingletonAttribute.Type.CreateAndMarkAsPersistent, true,"Prefabs/UI/LobbySelect-Canvas")]
public class LobbySelectCanvas : UICanvas
{
    [SerializeField]
    private VerticalLayoutGroup lobbiesLayout;

    [SerializeField]
    private LobbySelectLobbyButton lobbyButtonPrefab;

    [SerializeField]
    private Button backButton;

    [SerializeField]
    private Button refreshButton;

    [SerializeField]
    private GameObject loadingGameObject;

    /// <summary>
    /// Kept in creation order, so index 0 is the top button and the last index is the bottom one
    /// when navigation is wired.
    /// </summary>
    private List<LobbySelectLobbyButton> lobbyButtons = new List<LobbySelectLobbyButton>();

    protected override void Awake()
    {
        base.Awake();

        if (loadingGameObject)
        {
            loadingGameObject.SetActive(false);
        }
    }
    protected override void OnEnable()
    {
        base.OnEnable();

        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager.DefaultInstance.onLobbiesUpdated += OnLobbiesUpdated;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Removes the handler added in OnEnable, so a disabled canvas stops rebuilding buttons
        // from lobby updates.
        if (HawkNetworkManager.InstanceExists)
        {
            HawkNetworkManager.DefaultInstance.onLobbiesUpdated -= OnLobbiesUpdated;
        }
    }

    public override void Show()
    {
        base.Show();
        RefreshLobbies();
    }

    public override void Hide()
    {
        base.Hide();
    }


    /// <summary>
    /// Old buttons go first so no stale lobby stays clickable during the request; the indicator
    /// stays on until OnLobbiesUpdated turns it off.
    /// </summary>
    public void RefreshLobbies()
    {
        DestroyLobbyButtons();

        if (loadingGameObject)
        {
            loadingGameObject.SetActive(true);
        }

        HawkNetworkManager.DefaultInstance.RequestLobbies();
    }

    /// <summary>
    /// Drops lobbies from another version and empty ones. TryParse leaves playerCount at 0 for a
    /// missing or non-numeric value, so those lobbies are skipped too, while a value of "3" passes.
    /// </summary>
    private void CreateLobbyButton(HawkLobby lobby)
    {
        if(!lobbiesLayout || lobby == null || !lobbyButtonPrefab)
        {
            return;
        }

        // check  if lobby is valid, if its not ignore this lobby
        string lobbyVersion = lobby.GetLobbyVersion();
        // The expected value is the decimal text of this fixed string's hash code, compared
        // exactly with the lobby's stored version.
        string version = "EARLYACCESS-0.8.1.0-d83b821b2".GetHashCode().ToString();
        bool bIsValidVersion = lobbyVersion == version;

        int playerCount = 0;
        int.TryParse(lobby.GetData("playercount"), out playerCount);
        if (!bIsValidVersion || playerCount <= 0)
        {
            return;
        }
        

        LobbySelectLobbyButton newLobbyButton = Instantiate(lobbyButtonPrefab, lobbiesLayout.transform, false);

        if (!newLobbyButton)
        {
            return;
        }

        newLobbyButton.SetLobby(lobby);
        newLobbyButton.SetLobbyName(lobby.GetLobbyName());
        // The raw strings go to the button, which parses them again and decides for itself whether
        // the lobby is full.
        newLobbyButton.SetLobbyPlayerCount(lobby.GetData("playercount"), lobby.GetData("playermaxcount"));

        newLobbyButton.onPreJoin += OnPreJoin;

        lobbyButtons.Add(newLobbyButton);
    }

    private void OnPreJoin()
    {
        SetFirstSelected();
    }

    /// <summary>
    /// Unity's Destroy takes effect at the end of the frame, so the objects linger briefly, but the
    /// list is cleared at once and new buttons start a fresh order.
    /// </summary>
    private void DestroyLobbyButtons()
    {
        for (int i = 0; i < lobbyButtons.Count; ++i)
        {
            Destroy(lobbyButtons[i].gameObject);
        }
        lobbyButtons.Clear();
    }

    public void OnBackButtonClicked()
    {
        Hide();
        UnitySingleton<UIPlayCanvas>.Instance.Show();
    }

    private void OnLobbiesUpdated(List<HawkLobby> lobbies)
    {
        if (lobbies == null) { return; }

        DestroyLobbyButtons();


        // Open lobbies sort before full or unparsable ones, and open lobbies are ordered by rising
        // player count: counts 3/8, 1/8 and 8/8 end as 1/8, 3/8, 8/8.
        try
        {
            // sort lobbies
            lobbies.Sort((HawkLobby lhs, HawkLobby rhs) =>
            {
                int lplayerCount;
                // True means the lobby is full or its counts are invalid; such lobbies sort after
                // open ones.
                bool bLeftFullOrInvalid = IsFullOrInvalid(lhs, out lplayerCount);
                int rplayerCount;
                bool bRightFullOrInvalid = IsFullOrInvalid(rhs, out rplayerCount);

                if (bLeftFullOrInvalid && bRightFullOrInvalid)
                {
                    return 1;
                }
                else if (bLeftFullOrInvalid)
                {
                    return 1;
                }
                else if(bRightFullOrInvalid)
                {
                    return -1;
                }
                else
                {
                    // Only a smaller left count puts lhs first; equal or larger counts fall
                    // through to return 1.
                    if(lplayerCount < rplayerCount)
                    {
                        return -1;
                    }
                }

                return 1;
            });
        }
        // for some reason steam slobby comparer complains about things being used in multiple contexts?
        // since this doesn't need to not work just silence the error for now
        catch(Exception Err)
        {
            // The failure is only logged, and buttons are still built from the list below.
            Debug.LogError(Err.ToString());
        }

        for (int i = 0; i < lobbies.Count; ++i)
        {
            CreateLobbyButton(lobbies[i]);
        }

        // select lobbies
        if (lobbyButtons.Count > 0)
        {
            Button prevButton = null;
            // Builds a vertical chain: each button's up is the previous button and the previous
            // button's down is this one, while right goes to Refresh and left goes to Back.
            for (int i = 0; i < lobbyButtons.Count; ++i)
            {
                LobbySelectLobbyButton lobbyButton = lobbyButtons[i];

                if (lobbyButton)
                {
                    Button button = lobbyButton.GetButton();
                    if (button)
                    {
                        // Navigation is a struct, so edits apply only once the copy is assigned
                        // back to the button.
                        UnityEngine.UI.Navigation buttonNav = button.navigation;
                        buttonNav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                        buttonNav.selectOnUp = prevButton;
                        buttonNav.selectOnRight = refreshButton;
                        buttonNav.selectOnLeft = backButton;

                        button.navigation = buttonNav;
                    }

                    if (prevButton)
                    {
                        UnityEngine.UI.Navigation prevButtonNav = prevButton.navigation;
                        prevButtonNav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                        prevButtonNav.selectOnDown = button;
                        prevButtonNav.selectOnRight = refreshButton;
                        prevButtonNav.selectOnLeft = backButton;

                        prevButton.navigation = prevButtonNav;
                    }

                    prevButton = button;
                }
            }

            // The column exits to Back at both ends: up from the top button and down from the
            // bottom button select Back.
            LobbySelectLobbyButton top = lobbyButtons[0];
            LobbySelectLobbyButton bottom = lobbyButtons[lobbyButtons.Count - 1];
            if (top && bottom)
            {
                Button topButton = top.GetButton();
                Button bottomButton = bottom.GetButton();

                if(topButton && bottomButton)
                {
                    UnityEngine.UI.Navigation topNav = topButton.navigation;
                    UnityEngine.UI.Navigation bottomNav = bottomButton.navigation;

                    topNav.selectOnUp = backButton;
                    bottomNav.selectOnDown = backButton;

                    topButton.navigation = topNav;
                    bottomButton.navigation = bottomNav;
                }
            }
        }

        // back and refresh
        if(backButton && refreshButton)
        {
            // Back and Refresh point at each other both left and right, so horizontal moves switch
            // between them; backRefresh is the same button seen as a Selectable.
            UnityEngine.UI.Navigation backNav = backButton.navigation;
            UnityEngine.UI.Navigation refreshNav = refreshButton.navigation;

            backNav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            refreshNav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            
            Button backRefreshButton = refreshButton;
            Selectable backRefresh = backRefreshButton;

            backNav.selectOnRight = backRefreshButton;
            backNav.selectOnLeft = backRefresh;

            backRefreshButton = backButton;
            backRefresh = backRefreshButton;
            refreshNav.selectOnRight = backRefreshButton;
            refreshNav.selectOnLeft = backRefresh;

            // Up from either goes to the bottom lobby button and down goes to the top one, closing
            // the loop with the chain above.
            if (lobbyButtons.Count > 0)
            {
                refreshNav.selectOnUp = lobbyButtons[lobbyButtons.Count - 1].GetButton();
                backNav.selectOnUp = lobbyButtons[lobbyButtons.Count - 1].GetButton();
                refreshNav.selectOnDown = lobbyButtons[0].GetButton();
                backNav.selectOnDown = lobbyButtons[0].GetButton();
            }

            backButton.navigation = backNav;
            refreshButton.navigation = refreshNav;
        }


        if (loadingGameObject)
        {
            loadingGameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns true when either count fails to parse or the count reaches the maximum. int.TryParse
    /// writes 0 on failure, so the -1 set below does not survive a failed parse: "8" of "8" is
    /// full, and "2" of "abc" is invalid with playerCount 2.
    /// </summary>
    private bool IsFullOrInvalid(HawkLobby hawkLobby, out int playerCount)
    {   
        string pLobbyPlayerCountStr = hawkLobby.GetData("playercount");
        string pLobbyMaxPlayerCountStr = hawkLobby.GetData("playermaxcount");

        playerCount = -1;
        int lobbyMaxPlayerCount = -1;

        if (!int.TryParse(pLobbyPlayerCountStr, out playerCount))
        {
            return true;
        }

        if (!int.TryParse(pLobbyMaxPlayerCountStr, out lobbyMaxPlayerCount))
        {
            return true;
        }

        if (playerCount >= lobbyMaxPlayerCount)
        {
            return true;
        }

        return false;
    }
}
