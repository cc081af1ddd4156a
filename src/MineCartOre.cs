/*
 * Shows the ore load in a mine cart. Each entry of mineCartOres pairs an ore type with a full
 * model and a half model. SetOre hides every model, shows the one for the requested type and fill,
 * and grows it from zero to full scale over the given seconds. Awake hides everything at start by
 * asking for type None.
 */
using System;
using System.Collections;
using UnityEngine;

public class MineCartOre : MonoBehaviour
{
    [SerializeField]
    private MineCartOreFullHalf[] mineCartOres;

    private Transform activeOre;

    private void Awake()
    {
        SetOre(MineOreType.None, bFull: false, 0f);
    }

    public void SetOre(MineOreType oreType, bool bFull, float seconds)
    {
        if (mineCartOres == null)
        {
            return;
        }
        // Stops a grow still running from an earlier call, so it cannot keep scaling a model that
        // is now hidden or replaced.
        StopAllCoroutines();
        foreach (MineCartOreFullHalf mineCartOreFullHalf in mineCartOres)
        {
            if (mineCartOreFullHalf.fullTransform)
            {
                mineCartOreFullHalf.fullTransform.gameObject.SetActive(value: false);
            }
            if (mineCartOreFullHalf.halfTransform)
            {
                mineCartOreFullHalf.halfTransform.gameObject.SetActive(value: false);
            }
        }
        // Array.Find takes the first entry whose oreType matches; bFull then chooses between its
        // full and half model.
        MineCartOreFullHalf matchingOre = Array.Find(mineCartOres, (MineCartOreFullHalf x) => x.oreType == oreType);
        activeOre = (bFull ? matchingOre.fullTransform : matchingOre.halfTransform);
        if (activeOre)
        {
            activeOre.gameObject.SetActive(value: true);
            activeOre.localScale = Vector3.zero;
            StartCoroutine(ScaleOverTime(activeOre, seconds));
        }
    }

    /// <summary>
    /// Scale is recomputed each frame from elapsed time. With seconds = 2, one second in gives
    /// lerpValue 0.5 and half scale. The loop ends on the first frame past 1, and Vector3.Lerp
    /// clamps t, so the final scale is exactly one.
    /// </summary>
    private IEnumerator ScaleOverTime(Transform transform, float seconds)
    {
        float time = UnityEngine.Time.time;
        float lerpValue = 0f;
        while (lerpValue <= 1f)
        {
            yield return null;
            lerpValue = (Time.time - time) / seconds;
            if (transform)
            {
                transform.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, lerpValue);
            }
        }
    }
}
