/*
 * A MinimapIcon subclass that does not draw itself: it forwards visibility to a separate
 * MinimapIcon that it finds through a GUID. CreateBakedIcon builds that separate object under a
 * given parent. It copies this icon's sprite, category, clamp, rotation and info settings onto it,
 * marks it baked, and writes its GUID string into the serialized field. At Start that string is
 * parsed and the matching GUID component is looked up. A callback is also registered so that a
 * component assigned later is still picked up, and OnDestroy removes that callback.
 */
using System;
using UnityEngine;

public class BakeMinimapIcon : MinimapIcon
{
    [SerializeField, HawkReadOnly]
    private string minimapIconGUIDStr;
    private Guid minimapIconGUID;

    private MinimapIcon minimapIcon;

    /// <summary>
    /// Because base Awake is skipped, this component never sets up its default scale, clamp mask,
    /// transform fallback, per-player scale offsets or sprite UVs.
    /// </summary>
    protected override void Awake()
    {
        // Do not call base!
    }

    protected override void Start()
    {
        // The return value is ignored, so a string that does not parse still goes on to the lookup
        // and callback registration below.
        Guid.TryParse(minimapIconGUIDStr, out minimapIconGUID);

        if (GUIDComponentManager.Instance)
        {
            // Checking at once covers a component that is already registered, while the callback
            // below covers one that is assigned after this Start.
            GUIDComponent minimapGUIDComponent = GUIDComponentManager.Instance.GetFirstGUIDComponent(minimapIconGUID);
            if (minimapGUIDComponent)
            {
                OnMinimapIconAssigned(minimapGUIDComponent);
            }

            GUIDComponentManager.Instance.AddAssignedCallback(minimapIconGUID, OnMinimapIconAssigned);
        }
    }

    /// <summary>
    /// Because base OnEnable is skipped, this component is never assigned to MinimapIconRenderer;
    /// only the baked icon it points to is.
    /// </summary>
    protected override void OnEnable()
    {
        // Do not call OnEnable!
    }

    protected override void OnDisable()
    {
        // Do not call OnDisable!
    }

    public override void SetVisibility(PlayerVisibility visibility)
    {
        // Updating this component's own field keeps GetPlayerVisibility current, so an icon
        // assigned later through OnMinimapIconAssigned receives the latest mask.
        base.SetVisibility(visibility);
        if (minimapIcon)
        {
            minimapIcon.SetVisibility(visibility);
        }
    }

    private void OnDestroy()
    {
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.Instance.RemoveAssignedCallback(minimapIconGUID, OnMinimapIconAssigned);
        }
    }

    void OnMinimapIconAssigned(GUIDComponent guidComponent)
    {
        // The found icon is given this component's current visibility, so an icon assigned late
        // matches any SetVisibility calls made before it arrived.
        minimapIcon = guidComponent.GetComponent<MinimapIcon>();
        if (minimapIcon)
        {
            minimapIcon.SetVisibility(GetPlayerVisibility());
        }
    }

    public MinimapIcon CreateBakedIcon(Transform parent)
    {
        GameObject gameObject = new GameObject("BakedIcon");
        if (gameObject)
        {
            gameObject.transform.parent = parent;

            GUIDComponent newMinimapGUIDComponent = gameObject.AddComponent<GUIDComponent>();
            if (newMinimapGUIDComponent)
            {
                newMinimapGUIDComponent.GenerateNewGUID();
                // Storing the new GUID string in the serialized field is what lets Start find this
                // object again through GUIDComponentManager.
                minimapIconGUIDStr = newMinimapGUIDComponent.GetGUIDString();
            }

            MinimapIcon newMinimapIcon = gameObject.AddComponent<MinimapIcon>();
            if (newMinimapIcon)
            {
                newMinimapIcon.SetClampToMinimap(bClampToMinimap);
                newMinimapIcon.SetUseCameraRotation(bUseCameraRotation);
                newMinimapIcon.SetIcon(iconSprite, minimapCategory);
                newMinimapIcon.SetInfoData(infoData);
                newMinimapIcon.SetBaked(true);

                Transform iconTransform = GetIconTransform();
                // overrideIconTransform is only filled in by base Awake, which this class skips,
                // so it can be empty here and this component's own transform is used instead.
                if (!iconTransform)
                {
                    iconTransform = transform;
                }
                if (iconTransform)
                {
                    newMinimapIcon.transform.position = iconTransform.position;
                    newMinimapIcon.transform.rotation = iconTransform.rotation;
                }

                return newMinimapIcon;
            }
        }

        return null;
    }
}
