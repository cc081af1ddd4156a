/*
 * One selectable player slot in the save player selector: Set gives it an index and a preview
 * texture. It marks the slot unusable and tints it with inUseTint when any local PlayerController
 * already reports that slot as its selected save slot. Clicks raise onPressed with the index only
 * while the slot is usable.
 */
using Rewired;
using Steamworks;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UISavePlayerSlot : MonoBehaviour
{
    public Action<int> onPressed = null;

    [SerializeField] RawImage image = null;
    [SerializeField] Color inUseTint;

    private int slotIndex;
    private Button button = null;

    private bool bCanUse;
    public void Set(int slotIndex, Texture texture)
    {
        this.slotIndex = slotIndex;

        button = GetComponentInChildren<Button>();
        if (button)
        {
            button.onClick.AddListener(OnButtonClicked);
        }

        if (image)
        {
            image.texture = texture;
        }


        if (button)
        {
            bool bIsSelectedByAnother = false;

            // Example: if a local player's GetPlayerSaveSelectedSlot returns 2, the slot set with
            // index 2 is tinted and its clicks are ignored.
            List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();
            for(int i = 0; i < playerControllers.Count; i++)
            {
                if(playerControllers[i])
                {
                    if(playerControllers[i].GetPlayerSaveSelectedSlot() == slotIndex)
                    {
                        bIsSelectedByAnother = true;
                        break;
                    }
                }
            }

            Image buttonImage = button.GetComponent<Image>();
            if (buttonImage)
            {
                if (bIsSelectedByAnother)
                {
                    buttonImage.color = inUseTint;
                }
                else
                {
                    buttonImage.color = Color.white;
                }
            }

            // Assigned only when a Button child exists; otherwise bCanUse keeps its previous
            // value, which starts as false.
            bCanUse = !bIsSelectedByAnother;
        }
    }

    private void OnButtonClicked()
    {
        if (bCanUse)
        {
            onPressed?.Invoke(slotIndex);
        }
    }
}
