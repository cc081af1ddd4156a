using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

/// <summary>
/// Tells which surface a terrain layer stands for (for footsteps, wheels and impacts), from the
/// shared TerrainLayersSurfaceData. Until that has loaded, and for layers it does not list, every
/// layer is General.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false)]
public class TerrainLayerSurfaceManager : UnitySingleton<TerrainLayerSurfaceManager>
{
    private const string SurfaceDataAddress = "Game/ScriptableObject/Data/TerrainLayersSurfaceData.asset";

    private TerrainLayersSurfaceData surfaceData;

    protected override void Awake()
    {
        base.Awake();

        if (GetRawInstance() != this)
            return;

        Addressables.LoadAssetAsync<TerrainLayersSurfaceData>(SurfaceDataAddress).Completed += (handle) =>
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
                surfaceData = handle.Result;
        };
    }

    public WobblySurface GetWobblySurface(TerrainLayer terrainLayer)
    {
        WobblySurface surface = WobblySurface.General;
        if (surfaceData)
            surfaceData.GetWobblySurface(terrainLayer, out surface);
        return surface;
    }
}
