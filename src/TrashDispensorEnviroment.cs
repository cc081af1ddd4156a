/*
 * Runs a timed alarm phase for the scene's lighting. SetEnvironmentMode switches modes and calls
 * OnEnvironmentModeChanged with the old and new mode, which turns sirens on or off and resets the
 * ambient sky colour. While in PhaseChanging, Update flips the ambient target between the default
 * and phase colours every half-second and blends toward it. Once phaseChangingDuration has passed,
 * Update returns to None, which turns the sirens off and restores the default ambient colour.
 */
using UnityEngine;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
public class TrashDispensorEnviroment : MonoBehaviour
{
	public enum TrashDispensorEnvironmentMode
	{
		None,
		PhaseChanging,
	}
	
	private void Update()
	{
		if (this.enviromentMode == TrashDispensorEnvironmentMode.PhaseChanging)
		{
			// timeEnviroment is stamped when the mode is switched, so the phase lasts
			// phaseChangingDuration seconds from that moment.
			if (Time.time - timeEnviroment >= phaseChangingDuration)
			{
				SetEnvironmentMode(TrashDispensorEnvironmentMode.None);
				return;
			}
			// phaseTime is zeroed on entry, so the first Update after entering usually starts a
			// new half-cycle straight away.
			if (Time.time - phaseTime >= PhaseChangingFlashInterval)
			{
				phaseTime = Time.time;
				phaseAmbientFlip = !phaseAmbientFlip;
				phaseAmbientFrom = phaseAmbientTarget;
				if (phaseAmbientFlip)
				{
					phaseAmbientTarget = phaseChangingAmbient;
				}
				else
				{
					phaseAmbientTarget = defaultAmbient;
				}
			}
			// The blend goes from 0 to 1 over each half-second. A quarter-second in, alpha is 0.5
			// and the colour sits halfway between the two.
			float alpha = (Time.time - phaseTime) / PhaseChangingFlashInterval;
			RenderSettings.ambientSkyColor = Color.Lerp(phaseAmbientFrom, phaseAmbientTarget, alpha);
		}
	}

	public void TestPhase()
	{
		SetEnvironmentMode(TrashDispensorEnvironmentMode.PhaseChanging);
	}

	private void OnEnvironmentModeChanged(TrashDispensorEnvironmentMode previousEnviromentMode, TrashDispensorEnvironmentMode enviromentMode)
	{
		if (previousEnviromentMode == TrashDispensorEnvironmentMode.PhaseChanging)
		{
			// Leaving the phase restores the default colour and turns the sirens off.
			RenderSettings.ambientSkyColor = defaultAmbient;
			foreach (var siren in sirens)
			{
				siren.TurnOff();
			}
		}
		if (enviromentMode == TrashDispensorEnvironmentMode.PhaseChanging)
		{
			RenderSettings.ambientSkyColor = defaultAmbient;
			phaseAmbientFlip = false;
			phaseTime = 0.0f;
			foreach (var siren in sirens)
			{
				siren.TurnOn();
			}
		}
	}

	public void SetEnvironmentMode(TrashDispensorEnvironmentMode enviromentMode)
	{
		// Setting the current mode again is ignored, so the phase timer is not restarted.
		if (this.enviromentMode == enviromentMode)
		{
			return;
		}
		timeEnviroment = Time.time;
		// The handler runs before the field is updated, which is how it receives both the old and
		// the new mode.
		OnEnvironmentModeChanged(this.enviromentMode, enviromentMode);
		this.enviromentMode = enviromentMode;
	}

	[SerializeField]
	private TrashDispensorSiren[] sirens;
	[SerializeField]
	private Color defaultAmbient = Color.white;
	[SerializeField]
	private Color phaseChangingAmbient = Color.red;
	[SerializeField]
	private float phaseChangingDuration = 5f;
	private TrashDispensorEnvironmentMode enviromentMode;
	private float timeEnviroment;
	private float phaseTime;
	private Color phaseAmbientFrom;
	private Color phaseAmbientTarget;
	private bool phaseAmbientFlip;
	private const float PhaseChangingFlashInterval = 0.5f;
}
