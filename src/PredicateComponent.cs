/*
 * Abstract MonoBehaviour base that lets IPredicateComponent checks be attached as components.
 */
using UnityEngine;

public abstract class PredicateComponent : MonoBehaviour, IPredicateComponent
{
    public abstract bool IsTrue();
}
