/*
 * Switches a lamp between day and night looks by swapping its renderer's material and toggling its
 * light object, following DayNightCycle callbacks while enabled. After each switch it asks any
 * assigned FenceBatcher to Recombine. The IFenceBatchable methods expose the batcher, the
 * batchable flag and the game object.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class LampPost : MonoBehaviour, IFenceBatchable
{
    [SerializeField]
    private Material defaultMaterial;
    [SerializeField]
    private Material lightMaterial;
    [SerializeField]
    private MeshRenderer lightRenderer;
    [SerializeField]
    private Light light;
    [SerializeField]
    private FenceBatcher fenceBatcher;

    private DayNightCycle dayNightCycle;
    private System.Action onDayAction;
    private System.Action onNightAction;

    [SerializeField]
    private bool bIsFenceBatchable = true;

    /// <summary>
    /// The delegates are created once, so each enable and disable adds and removes the same
    /// instances without allocating new ones.
    /// </summary>
    public LampPost()
    {
        onDayAction = OnDay;
        onNightAction = OnNight;
    }

    private void OnEnable()
    {
        dayNightCycle = DayNightCycle.Instance;

        if (dayNightCycle)
        {
            // Applies the current state immediately, so the lamp is correct before the next day or
            // night event arrives.
            if (dayNightCycle.IsDayFast())
            {
                OnDay();
            }
            else
            {
                OnNight();
            }

            dayNightCycle.onDay.AddCallback(onDayAction);
            dayNightCycle.onNight.AddCallback(onNightAction);
        }
    }

    private void OnDisable()
    {
        if (dayNightCycle)
        {
            dayNightCycle.onDay.RemoveCallback(onDayAction);
            dayNightCycle.onNight.RemoveCallback(onNightAction);
        }
    }

    private void OnDay()
    {
        OnDay_Internal();

        // The material swap happens before Recombine is called, so the recombine sees the new
        // state.
        if (fenceBatcher != null)
            fenceBatcher.Recombine();
    }

    private void OnNight()
    {
        OnNight_Internal();

        if (fenceBatcher != null)
            fenceBatcher.Recombine();
    }

    private void OnNight_Internal()
    {
        if (lightRenderer != null)
        {
            // sharedMaterial swaps the material asset on the renderer without creating a
            // per-instance copy.
            lightRenderer.sharedMaterial = lightMaterial;
        }

        if (light != null)
        {
            light.gameObject.SetActive(true);
        }
    }

    private void OnDay_Internal()
    {
        if (lightRenderer != null)
        {
            lightRenderer.sharedMaterial = defaultMaterial;
        }

        if (light != null)
        {
            light.gameObject.SetActive(false);
        }
    }

    public FenceBatcher GetFenceBatcher()
    {
        return fenceBatcher;
    }

    public void SetFenceBatcher(FenceBatcher fenceBatcher)
    {
        this.fenceBatcher = fenceBatcher;
    }

    public bool IsFenceBatchable()
    {
        return bIsFenceBatchable;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
