/*
 * Shows or hides scene objects according to which world missions are active. Each
 * MissionActiveObjectSwitcherData entry pairs mission GUID strings with one object. The switcher
 * shows the object of the first entry that has an active mission, hides the other entries'
 * objects, and shows a fallback object when no entry matches. It re-evaluates on Start, on enable,
 * and whenever the mission manager reports a mission starting or completing.
 */
using System;
using UnityEngine;

[Serializable]
public class MissionActiveObjectSwitcherData
{
    [WorldMission()]
    [SerializeField]
    private string[] missions;
    [SerializeField, Tooltip("Shows this gameobject any of the missions in the list is active")]
    private GameObject showGameObject;

    public bool IsTrue()
    {
        if (missions != null) {
            for (int i = 0; i < missions.Length; i++) {
                // Strings that do not parse as a GUID are skipped instead of throwing, so a
                // malformed entry simply never matches.
                if (Guid.TryParse(missions[i], out Guid missionGuid)) {
                    if (UnitySingleton<WorldMissionManager>.GetRawInstance().IsMissionActive(missionGuid)) {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public void SetShow(bool bShow)
    {
        if (showGameObject) {
            showGameObject.SetActive(bShow);
        }
    }
}

public class MissionActiveObjectSwitcher : MonoBehaviour
{
    [SerializeField]
    private MissionActiveObjectSwitcherData[] switcherDatas;
    [SerializeField, Tooltip("Shows this gameobject when non of the switcher data is valid")]
    private GameObject showGameObject;

    void OnEnable()
    {
        if (UnitySingleton<WorldMissionManager>.Instance) {
            UnitySingleton<WorldMissionManager>.GetRawInstance().AddCompleteCallback(OnMissionCompleted);
            UnitySingleton<WorldMissionManager>.GetRawInstance().AddStartCallback(OnMissionStarted);

            Check();
        }
    }

    void OnDisable()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists) {
            UnitySingleton<WorldMissionManager>.GetRawInstance().RemoveCompleteCallback(OnMissionCompleted);
            UnitySingleton<WorldMissionManager>.GetRawInstance().RemoveStartCallback(OnMissionStarted);
        }
    }

    void OnMissionCompleted(WorldMission mission)
    {
        Check();
    }

    void OnMissionStarted(WorldMission mission)
    {
        Check();
    }

    void Start()
    {
        Check();
    }

    void Check()
    {
        bool bFoundTrue = false;

        if (switcherDatas != null && UnitySingleton<WorldMissionManager>.Instance) {
            for (int i = 0; i < switcherDatas.Length; i++) {
                // After the first match, every later entry is hidden even if its missions are
                // active, so array order sets priority: with entries A and B both active, only A's
                // object shows.
                if (bFoundTrue == false && switcherDatas[i].IsTrue()) {
                    bFoundTrue = true;

                    switcherDatas[i].SetShow(true);
                }
                else {
                    switcherDatas[i].SetShow(false);
                }
            }
        }

        // When the manager is missing or the array is null, bFoundTrue stays false and the
        // fallback object is shown.
        if (showGameObject) {
            showGameObject.SetActive(!bFoundTrue);
        }
    }
}
