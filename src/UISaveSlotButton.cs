/*
 * Represents one save slot in the world list, showing its number, date and thumbnail, and passes
 * presses to the owning UISaveSlotSelector through onPressed with the slot number and its info. A
 * delete button runs a two-step confirmation through the UIPromptsCanvas generic prompt. Once
 * SaveGameManager finishes deleting, it asks the selector to Refresh. The thumbnail Texture2D is
 * built here from raw bytes, so this component owns it and destroys it when it is replaced or the
 * component is destroyed.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UISaveSlotButton : UIElement
{
    public Action<int, SaveSlotInfoData> onPressed = null;

    [SerializeField] RawImage loadImage = null;
    [SerializeField] TextMeshProUGUI worldText = null;
    [SerializeField] TextMeshProUGUI dateText = null;
    [SerializeField] Button deleteButton = null;

    [SerializeField] Button button = null;

    private SaveSlotInfoData slotInfo = null;
    private int saveSlot;
    private UISaveSlotSelector saveSlotSelector = null;
    /// <summary>
    /// A texture created at runtime is not freed along with the GameObject, hence the explicit
    /// Destroy calls.
    /// </summary>
    private Texture2D smallTexture = null;

    protected override void Awake()
    {
        base.Awake();

        if (button)
        {
            button.onClick.AddListener(OnButtonClicked);
        }

        if(deleteButton)
        {
            deleteButton.onClick.AddListener(OnDeleteButtonClicked);
        }
    }

    private void OnDestroy()
    {
        if(smallTexture)
        {
            Destroy(smallTexture);
            smallTexture = null;
        }
    }

    private void OnDeleteButtonClicked()
    {
        if(UnitySingleton<UIPromptsCanvas>.Instance)
        {
            UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt("Delete Save Slot",
                "Are you sure you want to delete this save slot?",
                new PromptButtonAction("Yes", () => AreYouReallySureDeleteSave()),
                new PromptButtonAction("No", () => { }));
        }
    }

    private void AreYouReallySureDeleteSave()
    {
        if (UnitySingleton<UIPromptsCanvas>.Instance)
        {
            // The second prompt lists No first; Yes deletes the slot and, in the deletion
            // callback, refreshes the selector if it still exists.
            UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt("Delete Save Slot",
                "Are you really sure?\nDeleted saves cannot be recovered",
                new PromptButtonAction("No", () => { }),
                new PromptButtonAction("Yes", () => {
                    SaveGameManager.Instance.DeleteSlot(saveSlot, () =>
                    {
                        if(saveSlotSelector)
                        {
                            saveSlotSelector.Refresh();
                        }
                    });
                }));
        }
    }

    private void OnButtonClicked()
    {
        onPressed?.Invoke(saveSlot, slotInfo);
    }

    public void SetSaveSlot(UISaveSlotSelector saveSlotSelector, int saveSlot, SaveSlotInfoData slotInfo)
    {
        this.saveSlot = saveSlot;
        this.slotInfo = slotInfo;
        this.saveSlotSelector = saveSlotSelector;

        if (worldText)
        {
            // Example: slot 3 reads "World 3".
            worldText.text = "World " + saveSlot;
        }

        // Null info, as for an empty slot, leaves the date text as set on the prefab.
        if(slotInfo != null)
        {
            if(dateText)
            {
                dateText.text = slotInfo.dateTime;
            }
        }
        

        // Any texture from an earlier call is destroyed before a new one is made, so repeated
        // calls do not pile up textures.
        if (smallTexture)
        {
            Destroy(smallTexture);
            smallTexture = null;
        }

        if (slotInfo != null)
        {
            if(slotInfo.smallImageData != null && slotInfo.smallImageData.Length > 0)
            {
                try
                {
                    // The raw bytes are read as 256x256 RGB24, that is 256*256*3 = 196608 bytes;
                    // if loading throws, the error is logged and loadImage keeps its old texture.
                    smallTexture = new Texture2D(256, 256, TextureFormat.RGB24, false);

                    smallTexture.LoadRawTextureData(slotInfo.smallImageData);
                    smallTexture.Apply();

                    if (loadImage)
                    {
                        loadImage.texture = smallTexture;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                }
            }
        }
    }

    /// <summary>
    /// The main and delete buttons share the same up and down targets, so moving vertically from
    /// either one lands on the neighbouring slot's main button.
    /// </summary>
    public void SetNavigation(Selectable up, Selectable down)
    {
        if (button)
        {
            Navigation navigation = button.navigation;
            navigation.selectOnUp = up;
            navigation.selectOnDown = down;
            button.navigation = navigation;
        }

        if (deleteButton)
        {
            Navigation navigation = deleteButton.navigation;
            navigation.selectOnUp = up;
            navigation.selectOnDown = down;
            deleteButton.navigation = navigation;
        }
    }



    public Selectable GetSelectable()
    {
        return button;
    }
}
