/*
 * Tracks networked behaviours of type T whose colliders overlap this trigger, and destroys them
 * when this component is destroyed. The dictionary counts overlapping colliders per behaviour, so
 * an object with several colliders leaves the set only when its last one exits. Each tracked
 * object gets an onDestroy callback that drops it from the set if it is destroyed first; the
 * callback is added at once, or after network start if there is no network object yet. OnDisable
 * calls EvacuateAll on ActionEnterExitInteract components under tracked objects.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public abstract class DestroyTypeOnDestroy<T> : MonoBehaviour where T : HawkNetworkBehaviour
{
	private Dictionary<T, int> destroyObjects = new Dictionary<T, int>();

	private void OnTriggerEnter(Collider other)
	{
		T behaviour = other.GetComponentElseParent<T>();
		if (behaviour)
		{
			if (destroyObjects.TryGetValue(behaviour, out _))
			{
				destroyObjects[behaviour]++;
				return;
			}
			destroyObjects.Add(behaviour, 1);
			if (behaviour.networkObject != null)
			{
				behaviour.networkObject.onDestroy.AddCallback(OnObjectDestroy);
			}
			else
			{
				behaviour.networkStart.AddCallback(OnObjectNetworkStart);
			}
		}
	}

	private void OnObjectNetworkStart(HawkNetworkObject networkObject)
	{
		networkObject.onDestroy.AddCallback(OnObjectDestroy);
	}

	private void OnTriggerExit(Collider other)
	{
		T behaviour = other.GetComponentElseParent<T>();
		if (behaviour && destroyObjects.TryGetValue(behaviour, out _))
		{
			// With two colliders entered the count is 2. The first exit leaves 1 and keeps
			// tracking; the second reaches 0 and removes both the entry and its callback.
			int overlapCount = destroyObjects[behaviour] - 1;
			destroyObjects[behaviour] = overlapCount;
			if (overlapCount <= 0)
			{
				destroyObjects.Remove(behaviour);
				if (behaviour.networkObject != null)
				{
					behaviour.networkObject.onDestroy.RemoveCallback(OnObjectDestroy);
				}
			}
		}
	}

	private void OnObjectDestroy(HawkNetworkObject networkObject)
	{
		T destroyedObject = networkObject.GetNetworkBehaviour() as T;
		if (destroyedObject)
		{
			destroyObjects.Remove(destroyedObject);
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
			ActionEnterExitInteract[] enterExitInteracts = destroyObject.Key.GetComponentsInChildren<ActionEnterExitInteract>();
			if (enterExitInteracts == null)
			{
				continue;
			}
			foreach (ActionEnterExitInteract actionEnterExitInteract in enterExitInteracts)
			{
				if (actionEnterExitInteract)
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
			if (destroyObject.Key && destroyObject.Key.networkObject != null)
			{
				destroyObject.Key.networkObject.onDestroy.RemoveCallback(OnObjectDestroy);
				WorldDynamicObject worldDynamicObject = destroyObject.Key.GetComponent<WorldDynamicObject>();
				// Destroys the object after 0.5 s unless it is a WorldDynamicObject that reports
				// it does not move scene on chunk change.
				if (!worldDynamicObject || worldDynamicObject.IsMoveSceneOnChunkChanged())
				{
					destroyObject.Key.networkObject.Destroy(0.5f);
				}
			}
		}
	}
}
