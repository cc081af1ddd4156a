/*
 * Public class extending DeveloperMenuBase, declared without any fields or methods.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuVehicleSpawner : DeveloperMenuBase
{
}
