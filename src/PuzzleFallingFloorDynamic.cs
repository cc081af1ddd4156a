/*
 * Marker type for the spawned falling block; PuzzleFallingFloor ignores collisions with it.
 */
using UnityEngine;

public class PuzzleFallingFloorDynamic : DynamicObject
{

};
