/*
 * Keeps a list of JobDispensorBehaviour objects as they register and unregister, notifying
 * subscribers each time. It can find one by Guid or by subclass.
 */
using System;
using System.Collections.Generic;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.Game, true, "", false, true)]
public class JobDispensorManager : UnitySingleton<JobDispensorManager>
{
	private List<JobDispensorBehaviour> jobDispensors = new List<JobDispensorBehaviour>();

	public Action<JobDispensorBehaviour> onAssigned;

	public Action<JobDispensorBehaviour> onUnassigned;

	public void Assign(JobDispensorBehaviour jobDispensor)
	{
		jobDispensors.Add(jobDispensor);
		onAssigned?.Invoke(jobDispensor);
	}

	public void Unassign(JobDispensorBehaviour jobDispensor)
	{
		jobDispensors.Remove(jobDispensor);
		onUnassigned?.Invoke(jobDispensor);
	}

	public JobDispensorBehaviour FindJobDispensorByGUID(Guid guid)
	{
		// Returns the first match in registration order, or null.
		return jobDispensors.Find((JobDispensorBehaviour x) => x.GetGUID() == guid);
	}

	public JobDispensorBehaviour GetJobDispensorByType<T>() where T : JobDispensorBehaviour
	{
		// T can be a base type, so the first entry that is T or derives from it is returned.
		for (int i = 0; i < jobDispensors.Count; i++)
		{
			if (jobDispensors[i] is T)
			{
				return jobDispensors[i];
			}
		}
		return null;
	}
}
