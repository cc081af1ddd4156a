/*
 * Empty component; only one may be placed on a GameObject.
 */
using FMODUnity;
using HawkNetworking;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

[DisallowMultipleComponent]
public class BakeMinimapIconManager : MonoBehaviour
{
}
