/*
 * Shows or hides a set of renderers depending on whether objects with the listed GUIDs are
 * present. Start counts the ones already present and, for each parseable GUID, subscribes to the
 * manager's assigned and unassigned callbacks. Those callbacks share the running count
 * assignedRefs. When the count reaches guids.Length, the renderers take bShowWhenAvaliable, and
 * any unassign sets them to the opposite. OnDestroy removes the same callbacks if the manager
 * still exists.
 */
using System;
using UnityEngine;

public class RendererVisibleOnGUIDComponentAvaliable : MonoBehaviour
{
    [SerializeField]
    private bool bShowWhenAvaliable;

    [SerializeField]
    private string[] guids;

    [SerializeField]
    private Renderer[] renderers;

    /// <summary>
    /// Goes up by one per assigned callback and down by one per unassigned one. With 3 GUIDs, the
    /// renderers change on the third assignment, and a single removal flips them back.
    /// </summary>
    private int assignedRefs = 0;

    // Start is called before the first frame update
    private void Start()
    {
        if (guids != null)
        {
            GUIDComponentManager manager = UnitySingleton<GUIDComponentManager>.Instance;

            for (int i = 0; i < guids.Length; ++i)
            {
                Guid parsedGuid;

                if (Guid.TryParse(guids[i], out parsedGuid))
                {
                    // Counting an already-present component here covers components that were
                    // assigned before Start ran.
                    GUIDComponent guidComponent = manager.GetFirstGUIDComponent(parsedGuid);

                    if (guidComponent)
                    {
                        HandleAssigned(guidComponent);
                    }

                    manager.AddAssignedCallback(parsedGuid, HandleAssigned);
                    manager.AddUnassignedCallback(parsedGuid, HandleUnassigned);
                }
            }
        }
    }

    private void OnDestroy()
    {
        // The manager may already be gone during teardown, so callbacks are removed only while it
        // exists.
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            GUIDComponentManager manager = UnitySingleton<GUIDComponentManager>.Instance;

            for (int i = 0; i < guids.Length; ++i)
            {
                Guid parsedGuid;

                if (Guid.TryParse(guids[i], out parsedGuid))
                {
                    manager.RemoveAssignedCallback(parsedGuid, HandleAssigned);
                    manager.RemoveUnassignedCallback(parsedGuid, HandleUnassigned);
                }
            }
        }
    }

    private void HandleUnassigned(GUIDComponent component)
    {
        assignedRefs--;

        SetRenderersVisible(!bShowWhenAvaliable);
    }

    private void HandleAssigned(GUIDComponent component)
    {
        assignedRefs++;

        if (assignedRefs == guids.Length)
        {
            SetRenderersVisible(bShowWhenAvaliable);
        }
    }

    private void SetRenderersVisible(bool bShow)
    {
        if (renderers != null)
        {
            for (int i = 0; i < renderers.Length; ++i)
            {
                if (renderers[i])
                {
                    renderers[i].enabled = bShow;
                }
            }
        }
    }
}
