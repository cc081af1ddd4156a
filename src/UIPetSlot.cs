/*
 * Renders a pet into a UI slot. While the slot is enabled, it spawns a PetSlotDisplay from a
 * prefab and shows that display's render texture in a RawImage. SetPet forwards to the display and
 * updates the name label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPetSlot : UIElement
{
    [SerializeField]
    private RawImage image;

    [SerializeField]
    private TextMeshProUGUI nameText;

    [SerializeField]
    private PetSlotDisplay slotDisplayPrefab;

    private PetSlotDisplay petSlotDisplay;

    protected override void OnEnable()
    {
        base.OnEnable();
        if (slotDisplayPrefab)
        {
            // A new display is spawned 10000 units up on each enable and destroyed in OnDisable,
            // so each enable/disable cycle makes and removes one instance.
            petSlotDisplay = Instantiate(slotDisplayPrefab, (Vector3.up * 10000), Quaternion.identity);
            if (image && petSlotDisplay)
            {
                image.texture = petSlotDisplay.GetRenderTexture();
            }
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        if (petSlotDisplay)
        {
            GameObject.Destroy(petSlotDisplay.gameObject);
        }
    }


    /// <summary>
    /// Passing a null petData still updates the display, but the name text keeps its previous
    /// value.
    /// </summary>
    public void SetPet(Pet pet, System.Nullable<PetData> petData)
    {
        if(petSlotDisplay)
        {
            petSlotDisplay.SetPet(pet, petData);
        }

        if(petData != null && nameText)
        {
            nameText.text = petData.Value.petName;
        }
    }
}
