using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Destroy all mesh renders, collders, etc to reduce rendering cost
/// The object has to be in the child of an object with a rigidbody otherwise Onxtrigger events wont fire
/// </summary>
[DisallowMultipleComponent]
public class NavigationParent : MonoBehaviour
{
  private void Awake()
  {
    List<MeshRenderer> allMeshRenders = GetComponentsInChildren<MeshRenderer>().ToList();
    foreach (var item in allMeshRenders)
    {
      Destroy(item);
    }
    List<Collider> allColliders = GetComponentsInChildren<Collider>().ToList();
    foreach (var item in allColliders)
    {
      // Triggers are kept because NavigationArea relies on them.
      if (!item.isTrigger)
        Destroy(item);
    }

    List<NavigationDestroy> allNavigationDestroy = GetComponentsInChildren<NavigationDestroy>().ToList();
    foreach (var item in allNavigationDestroy)
    {
      // Destroys the whole GameObject, children included, not just the marker.
      Destroy(item.gameObject);
    }
  }
}
