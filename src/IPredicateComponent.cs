/*
 * A single boolean test, queried through IsTrue.
 */
using UnityEngine;

public interface IPredicateComponent
{
    bool IsTrue();
}
