/*
 * Empty marker component; a GameObject can hold at most one.
 */
using UnityEngine;

[DisallowMultipleComponent()]
public class LumberTreeCut : MonoBehaviour
{
}
