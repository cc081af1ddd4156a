/*
 * Registers or unregisters an authored array of reward data with the RewardManagerDatabase
 * singleton, using bRegistered so that Register and Unregister alternate. A second Register, or an
 * Unregister without a prior Register, logs an error and does nothing. OnValidate clears the flag
 * after inspector edits.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "RewardScriptableObject", menuName = "ScriptableObjects/Data/RewardScriptableObject", order = 1)]
public class RewardScriptableObject : ScriptableObject
{
    [SerializeField]
    private RewardData[] rewardDatas;

    private bool bRegistered;

    private void OnValidate()
    {
        bRegistered = false;
    }

    public void Register()
    {
        if (bRegistered)
        {
            Debug.LogError("Already registered");
            return;
        }

        bRegistered = true;

        RewardManagerDatabase.Instance.Register(rewardDatas);
    }

    public void Unregister()
    {
        if (!bRegistered)
        {
            Debug.LogError("Not registered");
            return;
        }

        bRegistered = false;

        RewardManagerDatabase.Instance.Unregister(rewardDatas);
    }
}
