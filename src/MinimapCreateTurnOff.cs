/*
 * Empty component; only one may be placed on a GameObject.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class MinimapCreateTurnOff : MonoBehaviour
{

}
