/*
 * Base for objects that other code switches on and off. EnableDynamicObject and
 * DisableDynamicObject run the overridable hook first and then notify subscribers, and
 * IsAllowedToEnableDynamicObject lets subclasses refuse enabling.
 */
using HawkNetworking;

public class DynamicObjectEnable : HawkNetworkSubBehaviour, IDynamicObjectEnable
{
	public delegate void DynamicObjectEnableCallback(DynamicObjectEnable dynamicObjectEnable);

	public DynamicObjectEnableCallback onDynamicObjectEnabled;

	public DynamicObjectEnableCallback onDynamicObjectDisabled;

	public void EnableDynamicObject()
	{
		OnEnableDynamicObject();
		onDynamicObjectEnabled?.Invoke(this);
	}

	public void DisableDynamicObject()
	{
		OnDisableDynamicObject();
		onDynamicObjectDisabled?.Invoke(this);
	}

	protected virtual void OnEnableDynamicObject()
	{
	}

	protected virtual void OnDisableDynamicObject()
	{
	}

	public virtual bool IsAllowedToEnableDynamicObject()
	{
		return true;
	}
}
