/*
 * Shows "Tip: " plus a random tip on Awake and swaps it once tipShowTimeSeconds have passed since
 * the last one, timed by Time.time.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UILoadingTip : MonoBehaviour
{
    [SerializeField]
    private Text text;

    [SerializeField]
    private float tipShowTimeSeconds = 4.0f; 

    private float time;

    private void Awake()
    {
        ShowNextTip();
    }

    private void Update()
    {
        // With the default 4 seconds, a tip shown at 10.0 is replaced on the first frame at or
        // after 14.0.
        if (Time.time - time >= tipShowTimeSeconds)
        {
            ShowNextTip();
        }
    }

    private void ShowNextTip()
    {
        time = Time.time;

        if (text)
        {
            text.text = "Tip: " + TipsScriptableObject.GetRandomTip();
        }
    }
}
