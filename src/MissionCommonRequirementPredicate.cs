/*
 * A predicate that is true when every listed mission requirement is met.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

using UnityEngine.Events;

public class MissionCommonRequirementPredicate : PredicateComponent
{
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    /// <summary>
    /// A null or empty requirements array makes this true; the first unmet requirement returns
    /// false.
    /// </summary>
    public override bool IsTrue()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }

        return true;
    }
}
