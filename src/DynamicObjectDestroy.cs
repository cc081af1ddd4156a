/*
 * Base for child components that react when a DynamicObject is destroyed.
 */
using UnityEngine;
public abstract class DynamicObjectDestroy : MonoBehaviour {
  public abstract void OnDynamicObjectDestroy(DynamicObject dynamicObject);
}
