using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Tracks networked objects of type T inside the trigger and destroys them when this component is
/// destroyed.
/// </summary>
public abstract class DestroyTypeOnDestroy<T> : MonoBehaviour where T : HawkNetworkBehaviour
{
	/// <summary>
	/// Value counts overlapping colliders, so an object stays tracked until all its colliders have
	/// left.
	/// </summary>
	private Dictionary<T, int> destroyObjects = new Dictionary<T, int>();

	private void OnTriggerEnter(Collider other)
	{
		T componentElseParent = other.GetComponentElseParent<T>();
		if ((bool)componentElseParent)
		{
			if (destroyObjects.TryGetValue(componentElseParent, out var value))
			{
				destroyObjects[componentElseParent]++;
				return;
			}
			destroyObjects.Add(componentElseParent, 1);
			if (componentElseParent.networkObject != null)
			{
				componentElseParent.networkObject.onDestroy.AddCallback(OnObjectDestroy);
			}
			else
			{
				// The network object may not exist yet, so the destroy callback is hooked once it
				// starts.
				componentElseParent.networkStart.AddCallback(OnObjectNetworkStart);
			}
		}
	}

	private void OnObjectNetworkStart(HawkNetworkObject networkObject)
	{
		networkObject.onDestroy.AddCallback(OnObjectDestroy);
	}

	private void OnTriggerExit(Collider other)
	{
		T componentElseParent = other.GetComponentElseParent<T>();
		if ((bool)componentElseParent && destroyObjects.TryGetValue(componentElseParent, out var value))
		{
			Dictionary<T, int> dictionary = destroyObjects;
			T key = componentElseParent;
			int num = dictionary[key] - 1;
			dictionary[key] = num;
			if (num <= 0)
			{
				destroyObjects.Remove(componentElseParent);
				if (componentElseParent.networkObject != null)
				{
					componentElseParent.networkObject.onDestroy.RemoveCallback(OnObjectDestroy);
				}
			}
		}
	}

	private void OnObjectDestroy(HawkNetworkObject networkObject)
	{
		T val = networkObject.GetNetworkBehaviour() as T;
		if ((bool)val)
		{
			// Drops objects destroyed elsewhere so they are not destroyed again later.
			destroyObjects.Remove(val);
		}
	}

	private void OnDisable()
	{
		foreach (KeyValuePair<T, int> destroyObject in destroyObjects)
		{
			if (!destroyObject.Key)
			{
				continue;
			}
			// Passengers are evacuated when this is disabled, before any destroy.
			ActionEnterExitInteract[] componentsInChildren = destroyObject.Key.GetComponentsInChildren<ActionEnterExitInteract>();
			if (componentsInChildren == null)
			{
				continue;
			}
			ActionEnterExitInteract[] array = componentsInChildren;
			foreach (ActionEnterExitInteract actionEnterExitInteract in array)
			{
				if ((bool)actionEnterExitInteract)
				{
					actionEnterExitInteract.EvacuateAll(false);
				}
			}
		}
	}

	private void OnDestroy()
	{
		foreach (KeyValuePair<T, int> destroyObject in destroyObjects)
		{
			if ((bool)destroyObject.Key && destroyObject.Key.networkObject != null)
			{
				destroyObject.Key.networkObject.onDestroy.RemoveCallback(OnObjectDestroy);
				WorldDynamicObject component = destroyObject.Key.GetComponent<WorldDynamicObject>();
				// Objects with a WorldDynamicObject that does not move scene on chunk change are
				// left alone.
				if (!component || component.IsMoveSceneOnChunkChanged())
				{
					destroyObject.Key.networkObject.Destroy(0.5f);
				}
			}
		}
	}
}
