/*
 * A singleton subclass typed on UISaveSystemCanvas that declares no members.
 */
using UnityEngine;

public class UISaveSystemCanvasInstance : UnitySingleton<UISaveSystemCanvas>
{
}
