using UnityEngine;

/// <summary>
/// Marker component: NavigationParent destroys every GameObject carrying it.
/// </summary>
public class NavigationDestroy : MonoBehaviour
{
  // Start is called before the first frame update
  void Start()
  {

  }

  // Update is called once per frame
  void Update()
  {

  }
}
