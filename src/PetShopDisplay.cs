using UnityEngine;

// A type of pet shop display that can be interacted with
// Only exists locally for players, will change the pet instance in the render texture
[DisallowMultipleComponent]
public class PetShopDisplay : MonoBehaviour
{
    /// <summary>
    /// Size of the texture the shop camera draws into, with a 24-bit depth buffer.
    /// </summary>
    const int RenderTexture_Width = 1280;
    const int RenderTexture_Height = 720;
    const int RenderTexture_Depth = 24;

    /// <summary>
    /// Degrees per second. The negative angle is applied about the pet's local up axis, about 0.42
    /// degrees per frame at 60 fps.
    /// </summary>
    const float RotateSpeed = 25.0f;

    [SerializeField]
    private WobblyCamera wobblyCamera;
    
    [SerializeField]
    private Light light;

    private Camera camera;
    private RenderTexture renderTexture;

    private Pet petInstance;
    private PlayerController playerController;
    private PetShop petShop;

    private Renderer[] renderers;

    private LayerMask visibleMask;      // The layer mask for visible objects
    private LayerMask invisibleMask;    // The layer mask for invisible objects

    void Awake()
    {
        // NameToLayer gives a layer index, not a bit mask; the culling mask below shifts it into a
        // single bit.
        visibleMask = LayerMask.NameToLayer("Visible");
        invisibleMask = LayerMask.NameToLayer("Invisible");

        if (wobblyCamera)
        {
            camera = wobblyCamera.GetCamera();
            // Only the Visible layer is drawn, so nothing else near the display shows up in the
            // texture.
            camera.cullingMask = 1 << visibleMask; // Shoudnt be able to see anything else
            // The pet's renderers sit on the Visible layer only between this camera's pre-cull and
            // post-render. Other cameras never see the pet, and other displays' pets never appear
            // here.
            wobblyCamera.onPreCull += OnWobblyCameraPreCull;
            wobblyCamera.onPostRender += OnWobblyCameraPostCull;
        }

        if (camera)
        {
            renderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, RenderTexture_Depth);
            camera.targetTexture = renderTexture;
        }
    }

    void Update()
    {
        if (petInstance)
        {
            petInstance.transform.rotation *= Quaternion.AngleAxis(-RotateSpeed * Time.deltaTime, Vector3.up);
        }

        UpdateCamera();
    }

    // Move the camera back to fit the pet in view
    void UpdateCamera(bool bLookAt = false)
    {
        if (camera && petInstance)
        {
            // Grab combined renderer bounds
            Bounds bounds = new Bounds();
            {
                // HACK: Move the pet to the origin temporarily, so we can get the correct bounds
                Vector3 worldPosition = petInstance.transform.position;
                // The bounds are taken with the pet at the origin, so bounds.center is an offset
                // from the pet that can be added to its position for the look-at.
                petInstance.transform.position = Vector3.zero;

                if (renderers != null)
                {
                    foreach (Renderer renderer in renderers)
                    {
                        // Only skinned meshes count. The starting bounds are zero-sized at the
                        // origin, so a pet with no skinned mesh leaves the camera at local z 0.
                        if (renderer is SkinnedMeshRenderer)
                        {
                            bounds.Encapsulate(renderer.bounds);
                        }
                    }
                }

                // Move the pet back to where it was
                petInstance.transform.position = worldPosition;
            }

            // Assume local y as up
            Vector3 boundsSize = bounds.size;

            // Move camera backwards
            Vector3 localPosition = camera.transform.localPosition;
            // The distance equals the bounds diagonal: a size of (1, 2, 2) puts the camera 3 units
            // along local z.
            localPosition.z = boundsSize.magnitude;
            camera.transform.localPosition = localPosition;

            // Look at CoM of the pet
            if (bLookAt)
            {
                // The look-at runs once when the pet spawns; the per-frame updates only change the
                // distance.
                camera.transform.LookAt(petInstance.transform.position + bounds.center);
            }
        }
    }

    // Start a pet display for this shop for a player instance (local player only)
    public void StartPetDisplay(PlayerController playerController, PetShop petShop, Pet petPrefab)
    {
        // A display shows one pet, so a later start call is ignored once the pet exists.
        if (petInstance)
            return;

        this.petShop = petShop;
        this.playerController = playerController;

        // The callback may run after this method returns, so petInstance and renderers stay unset
        // until then and their users check for that.
        HawkNetworking.HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(petPrefab.gameObject, (HawkNetworking.HawkNetworkBehaviour x) => 
            {
                petInstance = x as Pet;
                if (petInstance)
                {
                    // Parenting keeps the pet at the display and destroys it along with the
                    // display.
                    petInstance.transform.parent = transform;
                    petInstance.transform.localPosition = Vector3.zero;
                    petInstance.transform.localRotation = Quaternion.identity;

                    // Hide the name as we dont need it until we buy it
                    petInstance.SetPetNameVisible(false);

                    // NO MOVEMENT! LOCO!
                    PetMovement petMovement = petInstance.GetPetMovement();
                    if (petMovement)
                    {
                        petMovement.SetHeightAnchor(Vector3.zero);
                    }

                    renderers = petInstance.GetComponentsInChildren<Renderer>();
                }

                UpdateCamera(true);
                // The renderers start hidden so the pet appears only through this display's
                // camera.
                SetRenderersVisible(false);
            });

        // The adoption canvas is shown at once, before the pet has finished spawning.
        SetPetAdoptionCanvaVisible(playerController, true);
    }

    public void StopPetDisplay(PlayerController playerController)
    {
        SetPetAdoptionCanvaVisible(playerController, false);
    }

    public void RequestStopShopping(PlayerController playerController)
    {
        if (petShop)
        {
            petShop.RequestStopShopping(playerController);
        }
    }

    // Put a pet of this type into one of the 3 slots of a player
    // This forwards the request to the pet shop which does the actual work
    public void PurchasePet(PlayerController playerController, PetData petData, int petSlotIndex)
    {
        if (petShop)
        {
            petShop.PurchasePet(playerController, petData, petSlotIndex);
        }
    }

    // Set the visibility of the pet adoption canvas for a player if it exists
    void SetPetAdoptionCanvaVisible(PlayerController playerController, bool bVisible)
    {
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (uiGameplayCanvas)
                {
                    UIPlayerBasedGameplayShopCanvas shopCanvas = uiGameplayCanvas.GetShopCanvas();
                    if (shopCanvas)
                    {
                        if (bVisible)
                        {
                            shopCanvas.ShowPetAdoptionCanvas(this);
                        }
                        else
                        {
                            shopCanvas.HidePetAdoptionCanvas(this);
                        }
                    }
                }
            }
        }
    }

    void OnDestroy()
    {
        if (renderTexture)
        {
            // The texture is created in Awake and belongs to this display, so its GPU memory is
            // released with it.
            renderTexture.Release();
        }
    }

    void OnWobblyCameraPreCull(WobblyCamera wobblyCamera)
    {
        SetRenderersVisible(true);
    }

    void OnWobblyCameraPostCull(WobblyCamera wobblyCamera)
    {
        SetRenderersVisible(false);
    }

    void SetRenderersVisible(bool bVisible)
    {
        if (renderers == null)
            return;

        // HACK: Setting the pet layer to be visible only can be rendered in this shop camera, otherwise it will be invisible
        // This is because we cant have object being rendered in two spots at once, being errberwhere, or have a separate camera
        foreach (Renderer renderer in renderers)
        {
            if (renderer)
            {
                renderer.gameObject.layer = bVisible ? visibleMask : invisibleMask;
            }
        }

        // Disable the light if not visible, the model can be seen via this light if enabled when invisble via pet camera
        if (light)
        {
            light.enabled = bVisible;
        }
    }

    public void SetPetColour(Color color)
    {
        if (petInstance)
        {
            petInstance.SetColour(color);
        }
    }

    public string GetPetDefaultName()
    {
        return petInstance ? petInstance.GetPetDefaultName() : "Unknown";
    }

    public Color GetPetColour()
    {
        return petInstance ? petInstance.GetColour() : Color.white;
    }

    public int GetPetCost()
    {
        return petShop ? petShop.GetPetCost() : 0;
    }

    public string GetPetDescription()
    {
        return petShop ? petShop.GetPetDescription() : "Unknown";
    }

    public PetLocked GetPetLocked()
    {
        return petInstance ? petInstance.GetComponent<PetLocked>() : null;
    }

    public bool CanAfford(PlayerController playerController)
    {
        return petShop ? petShop.CanAfford(playerController) : false;
    }

    public bool IsPetUnlocked(PlayerController playerController)
    {
        return petInstance && petInstance.IsUnlocked(playerController);
    }

    public Texture GetRenderTexture()
    {
        return renderTexture;
    }
}
