/*
 * Swaps a Unity Terrain and its tree instance objects for pre-baked renderers chosen by LOD
 * number. BakedWobblyTerrain pairs an LOD with its renderers. In Start, WobblyTerrain turns these
 * pairs into lookup dictionaries and registers with WobblyTerrainManager, which calls SetActiveLOD
 * with a value from 0 to 2 based on distance. When a baked set exists for that LOD it is shown and
 * the terrain or tree instances are hidden. Otherwise the previous baked set is hidden and the
 * real terrain and instances come back.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

[Serializable]
public class BakedWobblyTerrain
{
	public int lod;
	public Renderer[] renderers;

    public BakedWobblyTerrain()
    {
    }

	public BakedWobblyTerrain(int lod, Renderer[] renderers)
	{
		this.lod = lod;
		this.renderers = renderers;
	}

	/// <summary>
	/// Destroys each renderer's whole GameObject immediately, then drops the array.
	/// </summary>
	public void EditorDestroyAndClearRenderers()
	{
		if (renderers != null)
		{
			for (int i = 0; i < renderers.Length; i++)
			{
				if (renderers[i])
				{
					UnityEngine.Object.DestroyImmediate(renderers[i].gameObject);
				}
			}
		}

		renderers = null;
	}
}

[DisallowMultipleComponent]
[RequireComponent(typeof(Terrain))]
public class WobblyTerrain : MonoBehaviour
{
	[SerializeField]
	private List<GameObject> treeInstancesGameObjects;

	[SerializeField]
	[HideInInspector]
	private BakedWobblyTerrain[] bakedTerrainLODs;

	[SerializeField]
	[HideInInspector]
	private BakedWobblyTerrain[] bakedTreesLODs;

	[SerializeField]
	[HideInInspector]
	private GameObject bakedCombinedFolder;

	private Renderer[] treeInstancesRenderers;
	private Terrain terrain;
	private Vector3 cachedPosition;
	private float distanceToCenter;
	private Dictionary<int, Renderer[]> terrainMeshRenderersLOD;
	private Dictionary<int, Renderer[]> combinedTreesLOD;
	private Renderer[] lastActiveCombinedTrees;
	private Renderer[] lastTerrainMeshRenderers;

	private int activeLOD;

    private void Start()
    {
		terrain = GetComponent<Terrain>();
		terrain.enabled = true;

		// Cache variables
		distanceToCenter = new Vector2(terrain.terrainData.size.x, terrain.terrainData.size.z).magnitude;
		// Position plus half the terrain size converted with InverseTransformVector; the manager
		// measures camera distances from this point.
		cachedPosition = transform.position + transform.InverseTransformVector(terrain.terrainData.size * 0.5f);

		WobblyBakedTerrain[] bakedTerrains = GetComponentsInChildren<WobblyBakedTerrain>(true);

		// Force terrainLODs active if they exist
		foreach(WobblyBakedTerrain bakedTerrain in bakedTerrains)
		{
			bakedTerrain.gameObject.SetActive(true);
		}

		// Disable the real terrain if there is a LOD0 render for it
		if (bakedTerrains.Length > 0)
		{
			terrain.enabled = false;
		}

		// Assign to the manager
		if (WobblyTerrainManager.Instance)
		{
			WobblyTerrainManager.Instance.Assign(this);
		}

		// Used to quick find renderers
		List<Renderer> renderers = new List<Renderer>();

		// Get all renderers on the current instanced
		for (int i = 0; i < treeInstancesGameObjects.Count; i++)
		{
			if (treeInstancesGameObjects[i])
			{
				Renderer[] treeInstanceRenderers = treeInstancesGameObjects[i].GetComponentsInChildren<Renderer>();
				renderers.AddRange(treeInstanceRenderers);
			}
		}

		// Turn to array for access
		treeInstancesRenderers = renderers.ToArray();

		if (bakedTreesLODs != null)
		{
			combinedTreesLOD = new Dictionary<int, Renderer[]>();

			for (int i = 0; i < bakedTreesLODs.Length; i++)
			{
				// Dictionary.Add throws if two baked entries share the same lod number.
				combinedTreesLOD.Add(bakedTreesLODs[i].lod, bakedTreesLODs[i].renderers);
			}
		}

		if (bakedTerrainLODs != null)
		{
			terrainMeshRenderersLOD = new Dictionary<int, Renderer[]>();

			for (int i = 0; i < bakedTerrainLODs.Length; i++)
			{
				terrainMeshRenderersLOD.Add(bakedTerrainLODs[i].lod, bakedTerrainLODs[i].renderers);
			}
		}

		// -1 matches no LOD the manager sends, so the first SetActiveLOD call always applies.
		activeLOD = -1;
    }

	private void OnDestroy()
	{
		if (WobblyTerrainManager.InstanceExists)
		{
			WobblyTerrainManager.Instance.Unassign(this);
		}
	}

	/// <summary>
	/// Array references are compared so renderers are toggled only when the set changes. Having no
	/// baked set for an LOD hides the last set and re-enables the terrain.
	/// </summary>
	private void SetTerrainLODActive(int lod)
	{
		Renderer[] activeTerrainLOD = null;

		if (terrainMeshRenderersLOD != null)
		{
			terrainMeshRenderersLOD.TryGetValue(lod, out activeTerrainLOD);
		}

		if (activeTerrainLOD != null)
		{
			if (activeTerrainLOD != lastTerrainMeshRenderers)
			{
				if (lastTerrainMeshRenderers != null)
				{
					for (int i = 0; i < lastTerrainMeshRenderers.Length; i++)
					{
						lastTerrainMeshRenderers[i].gameObject.SetActive(false);
					}
				}

				for (int i = 0; i < activeTerrainLOD.Length; i++)
				{
					activeTerrainLOD[i].gameObject.SetActive(true);
				}

				lastTerrainMeshRenderers = activeTerrainLOD;
				terrain.enabled = false;
			}
			return;
		}

		if (lastTerrainMeshRenderers != null)
		{
			for (int i = 0; i < lastTerrainMeshRenderers.Length; i++)
			{
				lastTerrainMeshRenderers[i].gameObject.SetActive(false);
			}

			lastTerrainMeshRenderers = null;

		}

		terrain.enabled = true;
	}

	/// <summary>
	/// Tree instances are hidden on every call that finds a combined set, and shown again when no
	/// set exists for the LOD.
	/// </summary>
	private void SetTreesLODActive(int lod)
	{
		Renderer[] activeCombinedTrees = null;

		if (combinedTreesLOD != null)
		{
			combinedTreesLOD.TryGetValue(lod, out activeCombinedTrees);
		}

		if (activeCombinedTrees != null)
		{
			if (lastActiveCombinedTrees != activeCombinedTrees)
			{
				if (lastActiveCombinedTrees != null)
				{
					for (int i = 0; i < lastActiveCombinedTrees.Length; i++)
					{
						lastActiveCombinedTrees[i].gameObject.SetActive(false);
					}
				}

				for (int i = 0; i < activeCombinedTrees.Length; i++)
				{
					activeCombinedTrees[i].gameObject.SetActive(true);
				}

				lastActiveCombinedTrees = activeCombinedTrees;
			}

			// Turn off instances
			for (int i = 0; i < treeInstancesRenderers.Length; i++)
			{
				treeInstancesRenderers[i].gameObject.SetActive(false);
			}

			return;
		}
		
		// No LOD for this trees
		if (lastActiveCombinedTrees != null)
		{
			for (int i = 0; i < lastActiveCombinedTrees.Length; i++)
			{
				lastActiveCombinedTrees[i].gameObject.SetActive(false);
			}
		}

		lastActiveCombinedTrees = null;

		// Turn on instances
		for (int i = 0; i < treeInstancesRenderers.Length; i++)
		{
			treeInstancesRenderers[i].gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Skips all toggling while the LOD stays the same.
	/// </summary>
	public void SetActiveLOD(int lod)
	{
		if (activeLOD == lod)
		{
			return;
		}

		activeLOD = lod;

		SetTerrainLODActive(lod);
		SetTreesLODActive(lod);
	}

	public Vector3 GetPosition()
	{
		return cachedPosition;
	}

	public float GetDistanceToCenter()
	{
		return distanceToCenter;
	}
}
