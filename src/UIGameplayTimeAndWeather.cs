/// <summary>
/// HUD element that shows the clock string and the current weather icon. OnEnable subscribes to the
/// day/night cycle and the weather system, then pushes their current values so nothing is blank
/// until the next event; OnDisable unsubscribes. Assigning a player controller hooks the gameplay
/// camera's FX, whose weather trigger can override the icon or the raining type used to pick it.
/// </summary>
public class UIGameplayTimeAndWeather : UIPlayerBasedElement
{
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Image weatherImage;
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Text timeText;
    private WeatherTrigger weatherTrigger;
    protected override void OnEnable()
    {
        base.OnEnable();
        if (DayNightCycle.Instance)
        {
            DayNightCycle.Instance.onDayNightTimeStringUpdated += this.OnDayNightTimeStringUpdated;
            this.OnDayNightTimeStringUpdated(DayNightCycle.Instance.GetTimeString());
        }
        if (!UnitySingleton<WeatherSystem>.Instance)
            return;
        UnitySingleton<WeatherSystem>.Instance.onWeatherChanged += this.OnWeatherChanged;
        // Refreshes the icon straight away from the current weather data.
        this.OnWeatherChanged(UnitySingleton<WeatherSystem>.Instance, UnitySingleton<WeatherSystem>.Instance.GetCurrentWeatherData());
    }
    protected override void OnDisable()
    {
        base.OnDisable();
        // Checks InstanceExists rather than Instance, so unsubscribing does not depend on getting
        // the singleton through Instance.
        if (DayNightCycle.InstanceExists)
        {
            DayNightCycle.Instance.onDayNightTimeStringUpdated -= this.OnDayNightTimeStringUpdated;
        }
        if (!UnitySingleton<WeatherSystem>.InstanceExists)
            return;
        UnitySingleton<WeatherSystem>.Instance.onWeatherChanged -= this.OnWeatherChanged;
    }
    private void OnDayNightTimeStringUpdated(string timeString)
    {
        this.timeText.text = timeString;
    }
    private void OnWeatherChanged(WeatherSystem weatherSystem, WeatherData weatherData)
    {
        this.OnWeatherChanged_Internal();
    }
    /// <summary>
    /// Icon choice: a trigger with an icon override uses that sprite. A trigger without an override
    /// asks the weather system for an icon using the trigger's raining type. With no trigger, the
    /// raining-type override is null.
    /// </summary>
    private void OnWeatherChanged_Internal()
    {
        UnityEngine.Sprite sprite = null;
        WeatherRainingType? rainingTypeOverride = null;
        if (this.weatherTrigger)
        {
            sprite = this.weatherTrigger.GetWeatherIconOverride();
            rainingTypeOverride = this.weatherTrigger.GetWeatherRainingType();
        }
        if (!sprite && UnitySingleton<WeatherSystem>.Instance != null)
            sprite = UnitySingleton<WeatherSystem>.Instance.GetCurrentWeatherIcon(rainingTypeOverride);
        // When no sprite is found, the previously shown icon is left in place.
        if (!sprite || !this.weatherImage)
            return;
        this.weatherImage.sprite = sprite;
    }
    public override void AssignPlayerController(PlayerController playerController)
    {
        base.AssignPlayerController(playerController);
        // Subscribes first so a camera created later is still caught; a camera that already exists
        // is handled directly below.
        playerController.onGameplayCameraCreated += this.OnGameplayCameraCreated;
        if (!playerController.GetGameplayCamera())
            return;
        this.OnGameplayCameraCreated(playerController, playerController.GetGameplayCamera());
    }
    private void OnGameplayCameraCreated(PlayerController playerController, GameplayCamera gameplayCamera)
    {
        GameplayCameraFX gameplayCameraFx = gameplayCamera.GetGameplayCameraFX();
        if (!gameplayCameraFx)
            return;
        gameplayCameraFx.onWeatherTriggerChanged += this.OnWeatherTriggerChanged;
    }
    private void OnWeatherTriggerChanged(WeatherTrigger weatherTrigger)
    {
        // A null trigger clears the override, so the refresh falls back to the weather system's
        // icon.
        this.weatherTrigger = weatherTrigger;
        this.OnWeatherChanged_Internal();
    }
}
