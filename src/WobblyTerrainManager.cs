/*
 * Every other frame, sets each registered WobblyTerrain's LOD from the horizontal distance to the
 * nearest gameplay camera, and counts how many are at LOD 0. When a terrain registers, it also
 * gets the optional detail overrides.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.DestroyDuplicates, UnitySingletonAttribute.Type.Lazy }, true)]
public class WobblyTerrainManager : UnitySingleton<WobblyTerrainManager>
{
	[SerializeField]
	private WobblyTerrainDetailOverridesData overrideData;

    private List<Mesh> allMeshes = new List<Mesh>();
	private List<WobblyTerrain> wobblyTerrains = new List<WobblyTerrain>();
	private int renderedTerrains;

	private void OnDestroy()
	{
		if (allMeshes != null)
		{
			foreach (Mesh mesh in allMeshes)
			{
				if (mesh != null)
				{
					mesh.Clear();
					Destroy(mesh);
				}
			}
		}
	}

	private void LateUpdate()
    {
		// Perf
		if (Time.frameCount % 2 == 0)
		{
			return;
		}

		if (SaveGameManager.Instance.GetGraphicsData() == null)
		{
			return;
		}

		renderedTerrains = 0;

		// Temp allocation with one position per camera, height zeroed so only horizontal distance
		// counts; it is disposed at the end of the method.
		NativeArray<Vector3> localPlayersPositions = new NativeArray<Vector3>(UnitySingleton<GameplayCameraManager>.Instance.Count(), Allocator.Temp, NativeArrayOptions.ClearMemory);
		var cameras = UnitySingleton<GameplayCameraManager>.Instance.GetCameras();

        for (int i = 0; i < localPlayersPositions.Length; i++)
        {
			Vector3 localPlayerPosition = cameras[i].transform.position;
			localPlayerPosition.y = 0f;

			localPlayersPositions[i] = localPlayerPosition;
        }

		for (int i = 0; i < wobblyTerrains.Count; i++)
		{
			WobblyTerrain wobblyTerrain = wobblyTerrains[i];
			Vector3 wobblyTerrainPos = wobblyTerrain.GetPosition();
			wobblyTerrainPos.y = 0f;

			float closestSqrDistance = float.MaxValue;
			float distanceToCenter = wobblyTerrain.GetDistanceToCenter();

			for (int c = 0; c < localPlayersPositions.Length; c++)
			{
				var toTerrain = wobblyTerrainPos - localPlayersPositions[c];

				float sqrDistance = toTerrain.sqrMagnitude;

				if (sqrDistance <= closestSqrDistance)
				{
					closestSqrDistance = sqrDistance;
				}
			}

			// Example: distanceToCenter 1414 and nearest camera 2000 give (2000 - 353.5) / 1414 ≈
			// 1.16, which rounds to LOD 1. Distances under about 1060 give LOD 0. With no cameras,
			// the distance stays at float.MaxValue and clamps to LOD 2.
			int targetLOD = Mathf.Clamp(Mathf.RoundToInt((Mathf.Sqrt(closestSqrDistance) - (distanceToCenter * 0.25f)) / distanceToCenter), 0, 2);
			wobblyTerrain.SetActiveLOD(targetLOD);

			// Reset on each processed frame, so it counts the LOD 0 terrains from the latest pass.
			if (targetLOD == 0)
			{
				renderedTerrains++;
			}
		}

		localPlayersPositions.Dispose();
	}

	// The terrain is always tracked for LODs; overrides apply only when override data and a
	// Terrain component both exist.
	public void Assign(WobblyTerrain wobblyTerrain)
	{
		wobblyTerrains.Add(wobblyTerrain);

		if(overrideData == null)
        {
			return;
        }

		Terrain terrain = wobblyTerrain.GetComponent<Terrain>();
		
		if (terrain == null)
        {
			return;
        }

		overrideData.ApplyDetailOverrides(terrain);
    }

	public void Unassign(WobblyTerrain wobblyTerrain)
    {
		wobblyTerrains.Remove(wobblyTerrain);
	}
}
