using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Updates every world dynamic object once a frame from one place rather than from an Update on
/// each. Objects assign themselves on network start; destroyed ones are dropped here.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false)]
public class WorldDynamicObjectManager : UnitySingleton<WorldDynamicObjectManager>
{
    private List<WorldDynamicObject> worldDynamicObjects = new List<WorldDynamicObject>();

    public void Assign(WorldDynamicObject worldDynamicObject)
    {
        worldDynamicObjects.Add(worldDynamicObject);
    }

    private void Update()
    {
        // Backwards, so objects assigned during an update wait for the next frame and removals do
        // not shift the ones still to come.
        for (int i = worldDynamicObjects.Count - 1; i >= 0; i--)
        {
            WorldDynamicObject worldDynamicObject = worldDynamicObjects[i];
            if (!worldDynamicObject)
            {
                worldDynamicObjects.RemoveAt(i);
            }
            else if (worldDynamicObject.isActiveAndEnabled)
            {
                worldDynamicObject.ManagerUpdate();
            }
        }
    }
}
