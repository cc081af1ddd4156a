/*
 * Callbacks for a collider entering or leaving Water and WaterMask volumes, plus access to the
 * implementing GameObject.
 */
using UnityEngine;

public interface IWaterInteract
{
    void OnEnteredWater(Water water, Collider collider);
    void OnExitedWater(Water water, Collider collider);

    void OnEnteredWaterMask(WaterMask waterMask, Collider collider);
    void OnExitedWaterMask(WaterMask waterMask, Collider collider);

    GameObject GetGameObject();
}
