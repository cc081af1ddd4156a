/*
 * Shows or hides a hierarchy's renderers, canvases, lights and SkinnedMeshEnableDisable components
 * separately for each local player's camera. Bake collects these components from the children at
 * Start. Each time a gameplay camera is about to cull, the flags mask is tested against that
 * camera's player bit, and every collected component is switched on or off. Show, Hide, ShowAll
 * and HideAll edit the mask and raise onVisibilityUpdated, while bGlobalVisible set to false hides
 * everything regardless of the mask.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Enables renders and canvases dynamically for a render
/// </summary>
[DisallowMultipleComponent]
public class PlayerVisibilityRenderer : MonoBehaviour
{
    [SerializeField]
    [EnumFlag]
    protected PlayerVisibility visibility = PlayerVisibility.All;

    [SerializeField]
    protected bool bGlobalVisible = true;

    /// <summary>
    /// The index is the local player id, so ids 0 to 3 map to the four player flags and any other
    /// id throws IndexOutOfRangeException.
    /// </summary>
    private static PlayerVisibility[] PlayerMasks = new PlayerVisibility[]
    {
        PlayerVisibility.Player0,
        PlayerVisibility.Player1,
        PlayerVisibility.Player2,
        PlayerVisibility.Player3
    };

    /// <summary>
    /// Invoked with the new mask after each Show, Hide, ShowAll or HideAll; SetGlobalVisible does
    /// not raise it.
    /// </summary>
    public Action<PlayerVisibility> onVisibilityUpdated;

    private List<Renderer> renderers;
    private List<Canvas> canvases;
    private List<Light> lights;
    private List<SkinnedMeshEnableDisable> skinnedMeshEnableDisables;
    /// <summary>
    /// Stays false until Bake runs, which makes pre-cull do nothing before Start.
    /// </summary>
    private bool bBaked;

    protected virtual void Awake()
    {

    }

    protected virtual void Start()
    {
        Bake();
    }

    /// <summary>
    /// Can be called again after the hierarchy changes; existing lists are cleared and refilled
    /// rather than reallocated.
    /// </summary>
    public virtual void Bake()
    {
        bBaked = true;

        if (renderers == null)
        {
            renderers = new List<Renderer>();
        }
        else
        {
            renderers.Clear();
        }

        if (canvases == null)
        {
            canvases = new List<Canvas>();
        }
        else
        {
            canvases.Clear();
        }

        if (lights == null)
        {
            lights = new List<Light>();
        }
        else
        {
            lights.Clear();
        }

        if (skinnedMeshEnableDisables == null)
        {
            skinnedMeshEnableDisables = new List<SkinnedMeshEnableDisable>();
        }
        else
        {
            skinnedMeshEnableDisables.Clear();
        }

        // These overloads fill the existing lists and skip inactive children, so components under
        // objects that are inactive at bake time are not managed.
        GetComponentsInChildren(renderers);
        GetComponentsInChildren(canvases);
        GetComponentsInChildren(lights);
        GetComponentsInChildren(skinnedMeshEnableDisables);
    }

    protected virtual void OnEnable()
    {
        if (GameplayCameraManager.Instance)
        {
            GameplayCameraManager.GetRawInstance().onCameraPreCull.AddCallback(OnCameraPreCull);
        }
    }

    protected virtual void OnDisable()
    {
        if (GameplayCameraManager.InstanceExists)
        {
            GameplayCameraManager.GetRawInstance().onCameraPreCull.RemoveCallback(OnCameraPreCull);
        }
    }

    protected virtual void OnCameraPreCull(GameplayCamera camera)
    {
        if (!bBaked)
        {
            return;
        }

        PlayerController playerController = camera.GetPlayerController();
        // Cameras without a player controller leave every component in whatever state the previous
        // camera set.
        if (playerController != null)
        {
            PlayerVisibility playerVisibilityMask = GetPlayerMask(playerController);

            // Example: with the mask Player0|Player2 and a camera for local player 2, the AND is
            // non-zero, so the object is visible unless bGlobalVisible is false.
            bool bVisible = ((visibility & playerVisibilityMask) != 0) && bGlobalVisible;

            if (renderers != null)
            {
                // Iterating backwards lets destroyed entries be removed with RemoveAt without
                // skipping the next element; the same pattern repeats for each list.
                for (int i = renderers.Count - 1; i >= 0; i--)
                {
                    if (renderers[i])
                    {
                        // forceRenderingOff hides a renderer without disabling the component,
                        // whereas the canvases, lights and skinned-mesh components below are
                        // toggled through enabled.
                        renderers[i].forceRenderingOff = !bVisible;
                    }
                    else
                    {
                        renderers.RemoveAt(i);
                    }
                }
            }

            if (canvases != null)
            {
                for (int i = canvases.Count - 1; i >= 0; i--)
                {
                    if (canvases[i])
                    {
                        canvases[i].enabled = bVisible;
                    }
                    else
                    {
                        canvases.RemoveAt(i);
                    }
                }
            }

            if (lights != null)
            {
                for (int i = lights.Count - 1; i >= 0; i--)
                {
                    if (lights[i])
                    {
                        lights[i].enabled = bVisible;
                    }
                    else
                    {
                        lights.RemoveAt(i);
                    }
                }
            }

            if (skinnedMeshEnableDisables != null)
            {
                for (int i = skinnedMeshEnableDisables.Count - 1; i >= 0; i--)
                {
                    if (skinnedMeshEnableDisables[i])
                    {
                        skinnedMeshEnableDisables[i].enabled = bVisible;
                    }
                    else
                    {
                        skinnedMeshEnableDisables.RemoveAt(i);
                    }
                }
            }
        }
    }

    public virtual void ShowAll()
    {
        visibility = PlayerVisibility.All;
        if (onVisibilityUpdated != null)
        {
            onVisibilityUpdated(visibility);
        }
    }

    public virtual void HideAll()
    {
        visibility = PlayerVisibility.None;
        if (onVisibilityUpdated != null)
        {
            onVisibilityUpdated(visibility);
        }
    }

    public virtual void Show(PlayerController playerController)
    {
        PlayerVisibility playerVisibilityMask = GetPlayerMask(playerController);
        // The OR sets this player's bit and leaves the others unchanged, so setting it twice has
        // no extra effect.
        visibility |= playerVisibilityMask;

        if (onVisibilityUpdated != null)
        {
            onVisibilityUpdated(visibility);
        }
    }

    public virtual void Hide(PlayerController playerController)
    {
        PlayerVisibility playerVisibilityMask = GetPlayerMask(playerController);
        // AND with the complement clears only this player's bit; for example, Player0|Player1
        // minus Player1 leaves Player0.
        visibility &= ~playerVisibilityMask;

        if (onVisibilityUpdated != null)
        {
            onVisibilityUpdated(visibility);
        }
    }

    public void SetGlobalVisible(bool bGlobalVisible)
    {
        this.bGlobalVisible = bGlobalVisible;
    }

    public static PlayerVisibility GetPlayerMask(PlayerController playerController)
    {
        return PlayerMasks[playerController.GetLocalPlayerid()];
    }

    public static PlayerVisibility GetPlayerMask(int localPlayerid)
    {
        return PlayerMasks[localPlayerid];
    }

    public PlayerVisibility GetVisibility()
    {
        return visibility;
    }

    public bool IsVisible(PlayerController playerController)
    {
        return bGlobalVisible && (GetVisibility() & GetPlayerMask(playerController)) != 0;
    }
}
