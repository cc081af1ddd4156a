/*
 * Empty subclass of UnitySingleton typed to UIMissionCanvas; it declares no members.
 */
using UnityEngine;

public class UIMissionCanvasInstance : UnitySingleton<UIMissionCanvas>
{

}
