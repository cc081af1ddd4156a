/*
 * Adds an empty component; only one may be on an object.
 */
using FMOD.Studio;
using UnityEngine;

[DisallowMultipleComponent]
public class CandyCane : MonoBehaviour
{
	
}
