/*
 * Plays an addressable cutscene as a coroutine. The shared loading screen stays up while the asset
 * is instantiated under this canvas and is hidden once loading ends, whether or not it succeeded.
 * A cutscene with UIMissionCutscenePages is shown, and its instance is released once it closes. A
 * prefab without that component is logged and destroyed.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[DisallowMultipleComponent]
[UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateNewIfNotExists, true, "Prefabs/UI/Mission-Canvas", false, true)]
public class UIMissionCanvas : UICanvas
{
    public IEnumerator PlayCutscene(AssetReference assetReference)
    {
        UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this);
        AsyncOperationHandle<GameObject> loadingHandle = assetReference.InstantiateAsync(transform);
        yield return loadingHandle;
        UnitySingleton<UILoadingCanvas>.Instance.HideLoadingScreen(this);

        if (loadingHandle.Status == AsyncOperationStatus.Succeeded)
        {
            UIMissionCutscenePages cutscene = loadingHandle.Result.GetComponent<UIMissionCutscenePages>();
            if (cutscene)
            {
                cutscene.Show();
                // The null test also ends the wait if the cutscene object is destroyed while it is
                // showing.
                yield return new WaitUntil(() => !cutscene || !cutscene.IsShowing());
                Addressables.ReleaseInstance(loadingHandle);
            }
            else
            {
                Debug.LogError("This cutscene doesn't use " + typeof(UIMissionCutscenePages));
                Destroy(loadingHandle.Result);
            }
        }
    }
}
