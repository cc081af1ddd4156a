/*
 * Registers its BaseParticle with the ParticleManager singleton in Start, passing the serialized
 * timer data, and unregisters it when destroyed.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(BaseParticle))]
public class BaseParticlePlayTimer : MonoBehaviour
{
	[SerializeField]
	private PlayParticleTimerData timerData;

	private BaseParticle baseParticle;

	private void Start()
	{
		baseParticle = GetComponent<BaseParticle>();
		UnitySingleton<ParticleManager>.Instance.AddTimerParticle(baseParticle, timerData);
	}

	private void OnDestroy()
	{
		// Checked first so teardown does not touch a manager that is already gone.
		if(UnitySingleton<ParticleManager>.InstanceExists)
		{
			UnitySingleton<ParticleManager>.Instance.RemoveTimerParticle(baseParticle);
		}
	}
}
