/*
 * Marks a changing room inside a clothes shop: it starts the shop's try-on session when a local
 * player becomes its driver and discards it when they leave.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class ClothesShopChangingRoom : ActionEnterExitInteract
{
    private ClothesShop clothesShop = null;
    private Vector3 cameraOffset;

    protected void Awake()
    {
        clothesShop = GetComponentInParent<ClothesShop>();
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb)
        {
            rb.isKinematic = true;
        }

        if (clothesShop == false)
        {
            Debug.LogError(typeof(ClothesShopChangingRoom) + " requires there to be a " + typeof(ClothesShop) + " as the parent of " + gameObject.name, gameObject);
        }

        onDriverChanged += OnDriverChanged;

        if(GetCameraFocus() && GetDriversSeat())
        {
            // ClothesShop rotates this seat-to-focus vector around the seat to orbit its preview
            // camera; it stays zero if either object is missing.
            cameraOffset = (GetCameraFocus().transform.position - GetDriversSeat().transform.position);
        }
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // The previous driver is handled first. Discard reverts their outfit and passes this room,
        // so no exit is requested again.
        if (previousDriver != null && previousDriver.IsLocal())
        {
            clothesShop?.Discard(previousDriver, this);
        }

        if (currentDriver != null && currentDriver.IsLocal())
        {
            clothesShop?.StartShopping(currentDriver, this);
        }
    }

    public Vector3 GetCameraOffset()
    {
        return cameraOffset;
    }
}
