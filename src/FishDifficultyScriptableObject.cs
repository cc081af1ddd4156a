/*
 * Tuning values for how a hooked fish behaves: min/max ranges for swim speed, how long before
 * speed is re-chosen, sleep length and the pulling time needed to make it sleep, plus a pulling
 * speed. Nothing here checks that each min is at most its max.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "FishDifficultyScriptableObject", menuName = "ScriptableObjects/Job/Fishing/FishDifficultyScriptableObject", order = 1)]
public class FishDifficultyScriptableObject : ScriptableObject
{
    [Tooltip("How fast is fish")]
    public float minSpeed = 2.0f;
    [Tooltip("How fast is fish")]
    public float maxSpeed = 5.0f;
    [Tooltip("How long till fish resets speed")]
    public float minResetTime = 4.0f;
    [Tooltip("How long till fish resets speed")]
    public float maxResetTime = 10.0f;
    [Tooltip("How long it sleeps for")]
    public float minSleepTime = 1.0f;
    [Tooltip("How long it sleeps for")]
    public float maxSleepTime = 3.0f;
    [Tooltip("The amount of time pulling needed to make fish go to sleep")]
    public float minPullSleepTime = 1.0f;
    [Tooltip("The amount of time pulling needed to make fish go to sleep")]
    public float maxPullSleepTime = 3.0f;
    [Tooltip("The pulling speed")]
    public float pullingSpeed = 0.05f;
}
