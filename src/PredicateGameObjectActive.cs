/*
 * Returns true when objectToCheck's activeInHierarchy matches bTrueWhenObjectIsActive, so it can
 * test for either the active or the inactive state.
 */
using UnityEngine;

public class PredicateGameObjectActive : PredicateComponent
{
    [SerializeField]
    private GameObject objectToCheck;

    [SerializeField]
    private bool bTrueWhenObjectIsActive = true;

    public override bool IsTrue()
    {
        return objectToCheck.activeInHierarchy == bTrueWhenObjectIsActive;
    }
}
