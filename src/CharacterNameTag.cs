using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// A name shown above a character or pet. Before each gameplay camera renders, the text is shown
/// or hidden for that camera's player: hidden for players it was hidden from (a player does not see
/// their own name), hidden from all with SetVisibleAll(false), and hidden while any
/// funcVisibleOverride callback says no.
/// </summary>
[DisallowMultipleComponent]
public class CharacterNameTag : MonoBehaviour
{
    public HawkFuncBool funcVisibleOverride = new HawkFuncBool();

    [SerializeField] private TMP_Text nameText;

    private List<int> hiddenLocalPlayerids = new List<int>();
    private bool bVisibleAll = true;

    private Action<GameplayCamera> onCameraPreCullAction;

    public CharacterNameTag()
    {
        // Made once, so OnDisable removes the same delegate that OnEnable added.
        onCameraPreCullAction = OnCameraPreCull;
    }

    private void OnEnable()
    {
        if (GameplayCameraManager.Instance)
        {
            GameplayCameraManager.Instance.onCameraPreCull.AddCallback(onCameraPreCullAction);
        }
    }

    private void OnDisable()
    {
        if (GameplayCameraManager.InstanceExists)
        {
            GameplayCameraManager.Instance.onCameraPreCull.RemoveCallback(onCameraPreCullAction);
        }
    }

    public void SetText(string text)
    {
        if (nameText)
        {
            nameText.text = text;
        }
    }

    /// <summary>
    /// Shows or hides the name for one local player.
    /// </summary>
    public void SetVisible(bool bVisible, int localPlayerid)
    {
        if (bVisible)
        {
            hiddenLocalPlayerids.Remove(localPlayerid);
        }
        else if (!hiddenLocalPlayerids.Contains(localPlayerid))
        {
            hiddenLocalPlayerids.Add(localPlayerid);
        }
    }

    public void SetVisibleAll(bool bVisible)
    {
        bVisibleAll = bVisible;
    }

    private void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        if (!nameText)
        {
            return;
        }

        PlayerController playerController = gameplayCamera.GetPlayerController();
        bool bHidden = playerController && hiddenLocalPlayerids.Contains(playerController.GetLocalPlayerid());

        nameText.enabled = bVisibleAll && !bHidden && funcVisibleOverride.Invoke();
    }
}
