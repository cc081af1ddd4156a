/*
 * Damage stages whose values fall from 100 for Fine to 0 for Destroyed.
 */
using UnityEngine;

#region PUBLIC_API
public enum RoadDestructableStage
{
    Fine = 100,
    MinorDamaged = 75,
    Damaged = 50,
    VeryDamaged = 30,
    Destroyed = 0,
}
#endregion
