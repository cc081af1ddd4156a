/*
 * Raises onDeposited with this object and the machine when it is deposited into a recycle machine
 * that is present.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionRecycleDynamicObject : MonoBehaviour
{
    public Action<ConstructionRecycleDynamicObject, ConstructionRecycleMachine> onDeposited;

    public void Deposited(ConstructionRecycleMachine machine)
    {
        if (machine)
        {
            onDeposited?.Invoke(this, machine);
        }
    }
}
