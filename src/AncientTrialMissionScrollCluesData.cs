/*
 * Holds the settings for one scroll clue and switches its renderer between found and not-found
 * looks. A clue counts as lit only when its scroll is both found and delivered, unless the caller
 * overrides it to lit. Turning lit sets the found material, shows the renderer and plays a
 * one-shot sound. Turning unlit sets the not-found material and hides the renderer if configured
 * to.
 */
using UnityEngine;

[System.Serializable]
public class AncientTrialMissionScrollCluesData
{
    [SerializeField]
    private AncientTrialsScrollChestType scrollType;

    [SerializeField]
    private Renderer renderer;

    [SerializeField]
    private Material foundMaterial;
    [SerializeField]
    private Material notFoundMaterial;

    [SerializeField]
    private bool bHideWhenNotFound;

    [SerializeField, FMODUnity.EventRef]
    private string onOneshotSound = "event:/Objects/TrialsMission/Objects_Trials_CaveSymbols";

    public void UpdateFound(WorldMissionWobblyIslandAncientTrials mission, bool bOverrideComplete = false)
    {
        // Lit needs both conditions: a scroll that is found but not yet delivered stays unlit
        // unless bOverrideComplete is true.
        SetLit(bOverrideComplete || (mission.IsScrollFound(scrollType) && mission.IsScrollDelivered(scrollType)));
    }

    public void SetLit(bool bLit)
    {
        if(bLit)
        {
            if(renderer)
            {
                // Returns early when the clue is already lit, so the sound plays only on a change
                // to lit.
                if(renderer.sharedMaterial == foundMaterial)
                {
                    return;
                }

                renderer.sharedMaterial = foundMaterial;
                renderer.enabled = true;
                // An empty or null event path skips the sound.
                if(!string.IsNullOrEmpty(onOneshotSound))
                {
                    FMODUnity.RuntimeManager.PlayOneShot(onOneshotSound, renderer.transform.position);
                }
            }
        }
        else
        {
            if(renderer)
            {
                // Returns early when the not-found material is already set and, if hiding is
                // configured, the renderer is already disabled.
                if (renderer.sharedMaterial == notFoundMaterial && (!bHideWhenNotFound || !renderer.enabled))
                {
                    return;
                }

                renderer.sharedMaterial = notFoundMaterial;
                if (bHideWhenNotFound)
                {
                    renderer.enabled = false;
                }
            }
        }
    }

    public AncientTrialsScrollChestType GetScrollChestType()
    {
        return scrollType;
    }
}
