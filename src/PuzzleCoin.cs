/*
 * Marker component with no behaviour; PuzzleCoinDoor only accepts dynamic objects that carry it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleCoin : MonoBehaviour
{
    
}
