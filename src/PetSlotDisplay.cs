/*
 * Renders a live preview of one non-networked pet into a RenderTexture for a UI slot. SetPet
 * spawns the pet under this transform, caches its renderers and aims the camera. It then hides the
 * renderers by moving them to the "Invisible" layer. The WobblyCamera's pre-cull and post-render
 * callbacks switch the renderers and the light to "Visible" only while this camera draws, so other
 * cameras never show the pet. Each frame Update spins the pet and pulls the camera back to fit its
 * current size. The texture exists only if a WobblyCamera was assigned before Awake.
 */
using HawkNetworking;
using UnityEngine;

public class PetSlotDisplay : MonoBehaviour
{
    /// <summary>
    /// Preview texture of 300×200 pixels with a 24-bit depth buffer.
    /// </summary>
    private const int RenderTexture_Width = 300;
    private const int RenderTexture_Height = 200;
    private const int RenderTexture_Depth = 24;
    /// <summary>
    /// Degrees per second about the up axis.
    /// </summary>
    private const float RotateSpeed = 25.0f;

    [SerializeField]
    private WobblyCamera wobblyCamera;
    [SerializeField]
    private new Light light;

    private new Camera camera;
    private RenderTexture renderTexture;

    private Pet petInstance;
    private Renderer[] renderers;

    private LayerMask visibleMask;
    private LayerMask invisibleMask;

    void Awake()
    {
        // NameToLayer returns layer indices, not bit masks, so the culling mask below shifts the
        // index.
        visibleMask = LayerMask.NameToLayer("Visible");
        invisibleMask = LayerMask.NameToLayer("Invisible");

        if (wobblyCamera)
        {
            camera = wobblyCamera.GetCamera();
            // The camera draws only the "Visible" layer, which the renderers occupy only inside
            // its own render window.
            camera.cullingMask = 1 << visibleMask;

            wobblyCamera.onPreCull += OnWobblyCameraPreCull;
            // The handler turns visibility off again once this camera has finished rendering.
            wobblyCamera.onPostRender += OnWobblyCameraPostCull;
        }
        
        // With no camera no texture is created, and GetRenderTexture returns null.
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
            // At 60 fps this turns the pet about 0.42 degrees per frame.
            petInstance.transform.rotation *= Quaternion.AngleAxis(-RotateSpeed * Time.deltaTime, Vector3.up);
        }

        // Update in case model changes size 
        UpdateCamera(false);
    }

    private void UpdateCamera(bool bLookAt)
    {
        if (camera && petInstance)
        {
            // Temporarily move pet to world zero so bounds are not jittering
            Bounds combinedRenderersBounds = new Bounds();
            // A default Bounds sits at the origin, so with the pet at zero its pivot is always
            // inside the combined box.
            Vector3 positionBefore = petInstance.transform.position;
            petInstance.transform.position = Vector3.zero;

            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    // Only skinned mesh renderers count toward the framing size; other renderers
                    // are ignored.
                    if (renderer is SkinnedMeshRenderer)
                    {
                        combinedRenderersBounds.Encapsulate(renderer.bounds);
                    }
                }
            }

            // Move back
            petInstance.transform.position = positionBefore;

            Vector3 petSize = combinedRenderersBounds.size;

            Vector3 localPos = camera.transform.localPosition;
            // Camera distance equals the bounds diagonal; a size of (1, 2, 2) puts the camera 3
            // units back on local z.
            localPos.z = petSize.magnitude;
            camera.transform.localPosition = localPos;

            if (bLookAt)
            {
                // The bounds were measured with the pet at the origin, so adding its position
                // turns the center into a world point.
                camera.transform.LookAt(petInstance.transform.position + combinedRenderersBounds.center);
            }
        }
    }

    public void SetPet(Pet petPrefab, PetData? petData)
    {
        if (petInstance)
        {
            // The previous pet is always destroyed, so passing a null prefab just clears the slot.
            Destroy(petInstance.gameObject);
        }

        if (petPrefab)
        {
            // The fields below are assigned inside the instantiation callback, not when SetPet
            // returns.
            HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(
                    petPrefab.gameObject, (x) =>
                    {
                        Pet spawnedPet = x as Pet;
                        if (spawnedPet)
                        {
                            // Apply pet data
                            if (petData != null)
                            {
                                spawnedPet.SetPetData(petData.Value);
                            }

                            spawnedPet.transform.parent = transform;
                            spawnedPet.transform.localPosition = Vector3.zero;
                            spawnedPet.transform.localRotation = Quaternion.identity;
                            spawnedPet.SetPetNameVisible(false);

                            // Disable move to anchor movements
                            PetMovement petMovement = spawnedPet.GetPetMovement();
                            if (petMovement)
                            {
                                // Pins the height anchor to zero so the pet stays where it was
                                // placed under the slot.
                                petMovement.SetHeightAnchor(Vector3.zero);
                            }
                        }

                        // A spawned object that is not a Pet leaves petInstance null.
                        petInstance = spawnedPet;

                        // Must cache renderers before disabling inside UpdateCamera to get correct bounds
                        renderers = spawnedPet.GetComponentsInChildren<Renderer>();

                        // Only the first framing after a spawn also rotates the camera to look at
                        // the pet.
                        UpdateCamera(true);

                        // Disable renderers
                        SetRenderersVisible(false);
                    });
        }
    }
    
    private void OnDestroy()
    {
        if (renderTexture)
        {
            // Frees the texture's GPU memory, which is not freed with the component.
            renderTexture.Release();
        }
    }

    private void OnWobblyCameraPreCull(WobblyCamera wobblyCamera)
    {
        // Moves the pet onto the rendered layer just before this camera culls.
        SetRenderersVisible(true);
    }

    private void OnWobblyCameraPostCull(WobblyCamera wobblyCamera)
    {
        SetRenderersVisible(false);
    }

    private void SetRenderersVisible(bool bVisible)
    {
        if (renderers == null)
        {
            return;
        }

        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer)
            {
                // Destroyed renderers fail the check above and are skipped.
                renderer.gameObject.layer = bVisible ? visibleMask : invisibleMask;
            }
        }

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
        if (!petInstance)
        {
            // Fallback when no pet is loaded, like the white default in GetPetColour.
            return "Unknown";
        }

        return petInstance.GetPetDefaultName();
    }

    public Color GetPetColour()
    {
        if (petInstance)
        {
            return petInstance.GetColour();
        }

        return Color.white;
    }

    public Texture GetRenderTexture()
    {
        return renderTexture;
    }
}
