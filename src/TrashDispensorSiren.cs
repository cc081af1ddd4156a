/*
 * Runs a siren that shows a set of objects and spins while on, and hides them and stops while off.
 * Listeners are notified through the two events on each change.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class TrashDispensorSiren : MonoBehaviour
{
	public Action<TrashDispensorSiren> onSirenTurnedOn;
	public Action<TrashDispensorSiren> onSirenTurnedOff;
	
	private void Awake()
	{
		// Forcing the state here makes the objects match bPlayOnAwake whatever their scene state
		// is.
		if (bPlayOnAwake)
		{
			TurnOn(true);
		}
		else
		{
			TurnOff(true);
		}
	}

	private void Update()
	{
		if (bIsOn)
		{
			// Spins rotationSpeed degrees per second about the local axis. At the default of 5, it
			// turns five degrees per second around X.
			this.transform.localRotation *= Quaternion.AngleAxis(this.rotationSpeed * Time.deltaTime, this.rotationAxis);
		}
	}

	public void TurnOn(bool bForce = false)
	{
		// A repeated call does nothing and fires no event unless bForce is set.
		if (bIsOn && !bForce)
		{
			return;
		}
		if (enableOnSiren != null)
		{
			foreach (var sirenObject in enableOnSiren)
			{
				if (sirenObject)
				{
					sirenObject.SetActive(true);
				}
			}
		}
		bIsOn = true;
		onSirenTurnedOn?.Invoke(this);
	}

	public void TurnOff(bool bForce = false)
	{
		if (!bIsOn && !bForce)
		{
			return;
		}
		if (enableOnSiren != null)
		{
			foreach (var sirenObject in enableOnSiren)
			{
				if (sirenObject)
				{
					sirenObject.SetActive(false);
				}
			}
		}
		bIsOn = false;
		onSirenTurnedOff?.Invoke(this);
	}

	public bool IsOn()
	{
		return bIsOn;
	}

	[SerializeField]
	private GameObject[] enableOnSiren;
	[SerializeField]
	private bool bPlayOnAwake = false;
	[SerializeField]
	private float rotationSpeed = 5;
	[SerializeField]
	private Vector3 rotationAxis = Vector3.right;
	private bool bIsOn = false;
}
