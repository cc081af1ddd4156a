/*
 * Shows a player's name in a lobby slot. Show(name) does nothing while the slot is already
 * showing, so a later name change needs SetPlayerName.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class PlayerLobbySlot : UIElement
{
    [SerializeField]
    private Text playerNameText;

    public void Show(string playerName)
    {
        if (IsShowing())
        {
            return;
        }

        Show();

        SetPlayerName(playerName);
    }

    public void SetPlayerName(string playerName)
    {
        if (playerNameText)
        {
            playerNameText.text = playerName;
        }
    }

}
