/*
 * Colours the engine's lights and emissive material from an engine temperature that is mapped onto
 * gradients.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementEngineFakeHeatCold : MonoBehaviour
{
	/// <summary>
	/// Looked up once for all instances and reused on every update.
	/// </summary>
	private static int Shader_PropertyID_EmissionColor = Shader.PropertyToID("_EmissiveColour");

	[SerializeField]
	private Light[] lights;

	[SerializeField]
	private Gradient lightHeatColorGradient;

	[SerializeField]
	private Renderer engineRenderer;

	[GradientUsage(true)]
	[SerializeField]
	private Gradient engineHeatColorGradient;

	private MaterialPropertyBlock propertyBlock;

	public void UpdateLightState(float engineTemp)
	{
		// Maps -1..1 to 0..1: -1 gives 0, 0 gives 0.5, 1 gives 1.
		engineTemp = (engineTemp + 1f) / 2f;
		Color color = lightHeatColorGradient.Evaluate(engineTemp);
		for (int i = 0; i < lights.Length; i++)
		{
			if (lights[i])
			{
				lights[i].color = color;
			}
		}
		if (engineRenderer)
		{
			Color engineColor = engineHeatColorGradient.Evaluate(engineTemp);
			// Created on first use and reused afterwards.
			if (propertyBlock == null)
			{
				propertyBlock = new MaterialPropertyBlock();
			}
			// Reads the existing block first so other properties already set on it are kept.
			engineRenderer.GetPropertyBlock(propertyBlock);
			propertyBlock.SetColor(Shader_PropertyID_EmissionColor, engineColor);
			engineRenderer.SetPropertyBlock(propertyBlock);
		}
	}
}
