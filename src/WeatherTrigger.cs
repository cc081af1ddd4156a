/*
 * Holds a raining type and icon for a Weather-layer collider; WeatherSystem reads the type to
 * allow or block lightning.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class WeatherTrigger : MonoBehaviour
{
	[SerializeField]
	private WeatherRainingType weatherRainingType = WeatherRainingType.Rain;
	[SerializeField]
	private Sprite weatherIconOverride;

	public WeatherRainingType GetWeatherRainingType()
	{
		return weatherRainingType;
	}

	public Sprite GetWeatherIconOverride()
	{
		return weatherIconOverride;
	}
}
