/*
 * Serializable pairing of a Unity TerrainLayer with a WobblySurface value.
 */
using System;
using UnityEngine;

[Serializable]
public class TerrainLayerSurface
{
	public TerrainLayer terrainLayer;
	public WobblySurface wobblySurface;
}
