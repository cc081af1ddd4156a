/*
 * Shows a number of objects equal to a mission variable's value, in array order, either with
 * SetActive or through VanishComponent.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

public class MissionCommonComponentVisibilityCount : MonoBehaviour
{
    [SerializeField]
    private MissionCommonVar variable;

    [SerializeField]
    private GameObject[] showGameObjects;

    [SerializeField]
    private bool bUseVanishSystem = false;

    private void OnEnable()
    {
        variable.AddVariableChangeCallback(OnVariableChanged, true);
    }

    private void OnDisable()
    {
        variable.RemoveVariableChangeCallback(OnVariableChanged);
    }

    void OnVariableChanged(WorldMissionCommon mission, string variableGUID, int variableValue)
    {
        if (!bUseVanishSystem)
        {
            //Enable/Disable based off of index
            for (int i = 0; i < showGameObjects.Length; i++)
            {
                // Object i is shown when the value is at least i + 1. Example: a value of 2 with
                // four objects shows the first two and hides the last two; zero or a negative
                // value hides all.
                showGameObjects[i].SetActive(1 + i <= variableValue);
            }
        }
        else
        {
            //Enable/Disable based off of index
            for (int i = 0; i < showGameObjects.Length; i++)
            {
                // Same threshold as the SetActive branch, but each object vanishes or reappears.
                var bShow = 1 + i <= variableValue;
                if (bShow)
                {
                    VanishComponent.ReappearLocal(showGameObjects[i]);
                }
                else
                {
                    VanishComponent.VanishLocal(showGameObjects[i]);
                }
            }
        }
    }
}
