/// <summary>
/// Applies the trigger tracking and destroy-on-destroy behaviour to DynamicObject behaviours.
/// </summary>
public class DestroyDynamicObjectOnDestroy : DestroyTypeOnDestroy<DynamicObject>
{
}
