/*
 * A race checkpoint marker that adds a minimap icon to its base renderer's per-player visibility
 * and reports players who enter its trigger. Each Show and Hide variant first calls the base, then
 * repeats the same call on the sibling MinimapIcon, which RequireComponent keeps present.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(MinimapIcon))]
public class RaceJobMarkerNode : PlayerVisibilityMaterialRenderer
{
    public System.Action<RaceJobMarkerNode, PlayerCharacter> onPlayerReachedNode;

    MinimapIcon minimapIcon;

    protected override void Awake()
    {
        base.Awake();

        CheckMinimapIcon();
    }

    /// <summary>
    /// Looks the icon up lazily, so a Show or Hide call that comes before Awake still finds it.
    /// </summary>
    void CheckMinimapIcon()
    {
        if (!minimapIcon)
        {
            minimapIcon = GetComponent<MinimapIcon>();
        }
    }

    /// <summary>
    /// Colliders without a PlayerBody, or whose body has no character, are ignored. Each qualifying
    /// collider that enters raises the event once.
    /// </summary>
    void OnTriggerEnter(Collider other)
    {
        PlayerBody playerBody = other.GetComponent<PlayerBody>();
        if (playerBody)
        {
            PlayerCharacter playerCharacter = playerBody.GetPlayerCharacter();
            if (playerCharacter)
            {
                onPlayerReachedNode?.Invoke(this, playerCharacter);
            }
        }
    }

    public override void Show(PlayerController playerController)
    {
        base.Show(playerController);

        CheckMinimapIcon();

        if (minimapIcon)
        {
            minimapIcon.Show(playerController);
        }
    }

    public override void Hide(PlayerController playerController)
    {
        base.Hide(playerController);

        CheckMinimapIcon();

        if (minimapIcon)
        {
            minimapIcon.Hide(playerController);
        }
    }

    public override void ShowAll()
    {
        base.ShowAll();

        CheckMinimapIcon();

        if (minimapIcon)
        {
            minimapIcon.ShowAll();
        }
    }

    public override void HideAll()
    {
        base.HideAll();

        CheckMinimapIcon();

        if (minimapIcon)
        {
            minimapIcon.HideAll();
        }
    }
}
