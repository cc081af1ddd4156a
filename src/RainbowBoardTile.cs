/*
 * Handles one board tile. The tile can take a shared material, fall by gaining a Rigidbody with a
 * downward impulse, and return by losing that Rigidbody and resetting its transform through
 * ResetTransform.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Renderer))]
[RequireComponent(typeof(ResetTransform))]
public class RainbowBoardTile : MonoBehaviour
{
	private void Awake()
	{
		renderer = GetComponent<Renderer>();
		resetTransform = GetComponent<ResetTransform>();
	}

	public void SetMaterial(Material material)
	{
		if (!material)
		{
			return;
		}
		renderer.sharedMaterial = material;
	}

	public void Drop()
	{
		// An existing Rigidbody means the tile is already falling, so repeated Drop calls do not
		// stack impulses.
		if (GetComponent<Rigidbody>())
		{
			return;
		}
		Rigidbody rigid = gameObject.AddComponent<Rigidbody>();
		rigid.AddForce(Vector3.down * 10.0f, ForceMode.Impulse);
	}

	public void Restore()
	{
		var rigid = GetComponent<Rigidbody>();
		if (!rigid)
		{
			return;
		}
		// Destroy is deferred to the end of the frame. Making the body kinematic first stops it
		// from moving in the meantime.
		rigid.isKinematic = true;
		Destroy(rigid);
		if (resetTransform)
		{
			resetTransform.ResetTransformToOrignal();
		}
	}

	private new Renderer renderer;
	private ResetTransform resetTransform;
}
