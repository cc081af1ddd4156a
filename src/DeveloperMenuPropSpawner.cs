/*
 * An empty class extending DeveloperMenuBase, with nothing added to it.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuPropSpawner : DeveloperMenuBase
{
}
