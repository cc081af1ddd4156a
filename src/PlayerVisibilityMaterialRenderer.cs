/*
 * Extends per-player visibility with a per-player material. Each local player slot holds a
 * material, and before a gameplay camera culls, the main renderer and any extra renderers are
 * switched to the material of that camera's player. Show with a material sets a slot. Plain Show,
 * Hide and HideAll reset slots to the material the first child renderer had at setup.
 */
using Rewired;
using UnityEngine;

public class PlayerVisibilityMaterialRenderer : PlayerVisibilityRenderer
{
    [SerializeField]
    private Renderer[] extraRenderers;

    private Material defaultMaterial;
    private Material[] playerMaterials;
    private Renderer mainRenderer;

    protected override void Awake()
    {
        base.Awake();
        Setup();
    }

    private void Setup()
    {
        // Setup runs its body once, and every public entry point calls it, so the slots exist even
        // if Show is called before Awake.
        if(playerMaterials != null)
        {
            return;
        }

        // There is one slot per Rewired player, indexed by local player id, so an id at or above
        // playerCount is out of range.
        playerMaterials = new Material[ReInput.players.playerCount];
        mainRenderer = GetComponentInChildren<Renderer>();

        if (mainRenderer)
        {
            defaultMaterial = mainRenderer.sharedMaterial;
        }

        for (int i = 0; i < playerMaterials.Length; i++)
        {
            playerMaterials[i] = defaultMaterial;
        }
    }

    public virtual void Show(Material material, PlayerController playerController)
    {
        // base.Show runs the parent's Show, not the override below, so this path sets the
        // visibility bit and then stores the custom material.
        base.Show(playerController);
        Setup();

        int localPlayerid = playerController.GetLocalPlayerid();
        playerMaterials[localPlayerid] = material;
    }

    public override void Show(PlayerController playerController)
    {
        base.Show(playerController);
        Setup();

        int localPlayerid = playerController.GetLocalPlayerid();
        playerMaterials[localPlayerid] = defaultMaterial;
    }

    public override void Hide(PlayerController playerController)
    {
        base.Hide(playerController);
        Setup();

        int localPlayerid = playerController.GetLocalPlayerid();
        playerMaterials[localPlayerid] = defaultMaterial;
    }

    public override void HideAll()
    {
        base.HideAll();
        Setup();

        for (int i = 0; i < playerMaterials.Length; i++)
        {
            playerMaterials[i] = defaultMaterial;
        }
    }

    protected override void OnCameraPreCull(GameplayCamera camera)
    {
        base.OnCameraPreCull(camera);

        PlayerController playerController = camera.GetPlayerController();
        if(playerController)
        {
            int localPlayerid = playerController.GetLocalPlayerid();
            if (mainRenderer)
            {
                // sharedMaterial is swapped on every pre-cull, so each camera draws with its own
                // player's material even when several cameras render one after another in a frame.
                mainRenderer.sharedMaterial = playerMaterials[localPlayerid];
            }

            if (extraRenderers != null)
            {
                foreach (Renderer extraRenderer in extraRenderers)
                {
                    extraRenderer.sharedMaterial = playerMaterials[localPlayerid];
                }
            }
        }
    }
}
