/*
 * Keeps a list of UICamera objects as they register and unregister. Duplicates are allowed, and
 * Unassign removes only the first occurrence.
 */
using System.Collections.Generic;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.Game, true, "", false, true)]
public class UICameraManager : UnitySingleton<UICameraManager>
{
    List<UICamera> cameras = new List<UICamera>();

    public void Assign(UICamera uiCamera)
    {
        cameras.Add(uiCamera);
    }
    public void Unassign(UICamera uiCamera)
    {
        cameras.Remove(uiCamera);
    }
}
