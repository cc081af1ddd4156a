/*
 * Scrolls a tank's track texture with the vehicle's speed. When the engine comes on, the track
 * renderer gets its own copy of the chosen material slot. A per-frame coroutine then moves that
 * material's main texture offset by speed × scaler × frame time and stops once the engine is off.
 */
using System.Collections;
using UnityEngine;


[DisallowMultipleComponent]
public class PlayerTank : MonoBehaviour
{
    [SerializeField]
    private float visualSpeedScaler = 1f;
    [SerializeField]
    private MeshRenderer trackRenderer;
    [SerializeField]
    private int trackMaterialIndex;

    private PlayerVehicleRoad vehicle;
    private PlayerVehicleRoadMovement roadMovement;

    private Coroutine tankUpdateCoroutine;

    private Material trackMaterial;

    private void Start()
    {
        vehicle = GetComponent<PlayerVehicleRoad>();
        vehicle.onEngineStateChanged.AddCallback(OnEngineStateChanged);
        // Called once with the current state, since the engine may already be on before the
        // callback is added.
        OnEngineStateChanged(vehicle.IsEngineOn());

        roadMovement = GetComponent<PlayerVehicleRoadMovement>();
    }

    private void OnEngineStateChanged(bool bEngine)
    {
        if(bEngine)
        {
            if(!trackMaterial && trackRenderer)
            {
                // The sharedMaterials array is a copy, so the new material is put into it and the
                // array is assigned back. The new Material leaves other renderers on the original
                // asset unchanged.
                Material[] sharedMaterials = trackRenderer.sharedMaterials;
                trackMaterial = sharedMaterials[trackMaterialIndex] = new Material(sharedMaterials[trackMaterialIndex]);
                trackRenderer.sharedMaterials = sharedMaterials;
            }

            if(tankUpdateCoroutine == null)
            {
                tankUpdateCoroutine = StartCoroutine(TankUpdate());
            }
        }
    }

    private IEnumerator TankUpdate()
    {
        do
        {
            // Yielding first also means roadMovement, which Start assigns after this coroutine
            // begins, is set before it is read.
            yield return null;

            float currentSpeed = roadMovement.GetCurrentSpeed();
            // Example: speed 10, scaler 1 and a 0.02 s frame move the offset 0.2 along negative v.
            trackMaterial.mainTextureOffset += -Vector2.up * currentSpeed * visualSpeedScaler * Time.deltaTime;
        }
        while(vehicle.IsEngineOn());
        // Cleared so that the next time the engine turns on, a new coroutine is started.
        tankUpdateCoroutine = null;
    }
}
