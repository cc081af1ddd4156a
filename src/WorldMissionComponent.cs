/*
 * Base for components that react to a WorldMission found on this object or a parent. Awake
 * subscribes OnMissionCompleted and OnMissionStarted to its events, and OnDestroy removes them.
 * Subclasses override those handlers, and must call base.Awake and base.OnDestroy if they override
 * Awake or OnDestroy.
 */
using UnityEngine;

public class WorldMissionComponent : MonoBehaviour
{
    protected WorldMission worldMission;

    protected virtual void Awake()
    {
        worldMission = gameObject.GetComponentElseParent<WorldMission>();
        if (worldMission)
        {
            worldMission.onMissionCompleted += OnMissionCompleted;
            worldMission.onMissionStarted += OnMissionStarted;
        }
    }

    protected virtual void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {

    }

    protected virtual void OnMissionStarted(WorldMission worldMission)
    {

    }

    protected virtual void OnEnable()
    {

    }

    protected virtual void OnDisable()
    {

    }

    protected virtual void OnDestroy()
    {
        if (worldMission)
        {
            worldMission.onMissionCompleted -= OnMissionCompleted;
            worldMission.onMissionStarted -= OnMissionStarted;
        }
    }
}
