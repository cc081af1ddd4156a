/*
 * One lobby entry in the list: it stores the HawkLobby, shows its name and player count, and joins
 * on click unless the count marked it full, in which case it shows a prompt instead. onPreJoin
 * fires just before the join so the owning canvas can react.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public class LobbySelectLobbyButton : MonoBehaviour
{
    public Action<LobbySelectLobbyButton> onButtonPressed;
    public Action onPreJoin;

    [SerializeField]
    private Text lobbyNameText;

    [SerializeField]
    private Text lobbyPlayerCountText;

    private Button button;
    private HawkLobby hawkLobby;
    private bool bIsFull = false;

    private void Awake()
    {
        button = GetComponent<Button>();

        if(button)
        {
            button.onClick.AddListener(OnButtonClicked);
        }
    }

    /// <summary>
    /// bIsFull is set only by SetLobbyPlayerCount, and only when the count text is assigned;
    /// otherwise it stays false and every click joins.
    /// </summary>
    private void OnButtonClicked()
    {
        if (!bIsFull)
        {
            Join();
            return;
        }

        UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt("Cannot connect", "Server is full", new PromptButtonAction[] { new PromptButtonAction("Ok", null) });
    }

    public void Join()
    {
        if (hawkLobby != null)
        {
            onPreJoin?.Invoke();
            hawkLobby.Join();
        }
    }

    public void SetLobby(HawkLobby hawkLobby)
    {
        this.hawkLobby = hawkLobby;
    }

    public void SetLobbyName(string lobbyName)
    {
        if (lobbyNameText)
        {
            // Null or empty names show as Unknown.
            if(lobbyName == null || lobbyName.Length <= 0)
            {
                lobbyName = "Unknown";
            }
            lobbyNameText.text = lobbyName;
        }
    }

    public void SetLobbyPlayerCount(string lobbyPlayerCount, string lobbyMaxPlayerCount)
    {
        if (lobbyPlayerCountText)
        {
            // Unparsable values become 0, so missing data reads 0 of 0 and shows Full; "3" and "8"
            // show "3 / 8", while "8" and "8" show Full.
            int playerCount = 0;
            int maxPlayerCount = 0;
            int.TryParse(lobbyPlayerCount, out playerCount);
            int.TryParse(lobbyMaxPlayerCount, out maxPlayerCount);

            if(playerCount >= maxPlayerCount)
            {
                bIsFull = true;
                lobbyPlayerCountText.text = "Full";
            }
            else
            {
                bIsFull = false;
                lobbyPlayerCountText.text = playerCount + " / " + maxPlayerCount;
            }

            
        }
    }

    public Button GetButton()
    {
        return button;
    }
}
