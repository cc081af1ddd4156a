/*
 * Supplies extra vehicle prefabs to road nodes that reference it. Its child colliders are set to
 * triggers whenever the component is validated in the editor, and those present at Awake are
 * destroyed when play starts.
 */
using UnityEngine;

public class TrafficArea : MonoBehaviour
{
    [SerializeField]
    private VehiclesScriptableObject vehiclesData;

    private void Awake()
    {
        Collider[] colliders = GetComponentsInChildren<Collider>();
        for (int i = 0; i < colliders.Length; i++)
        {
            Object.Destroy(colliders[i]);
        }
    }

    private void OnValidate()
    {
        Collider[] colliders = GetComponentsInChildren<Collider>();
        for (int i = 0; i < colliders.Length; i++)
        {
            colliders[i].isTrigger = true;
        }
    }

    public VehiclesScriptableObject GetVehiclesData()
    {
        return vehiclesData;
    }
}
