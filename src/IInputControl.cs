/// <summary>
/// Enables, disables or resets controls for a given player controller, and reports whether the
/// controls are enabled.
/// </summary>
public interface IInputControl
{
    void EnableControls(PlayerController playerController);
    void DisableControls(PlayerController playerController);
    void ResetControls(PlayerController playerController);
    bool IsControlsEnabled();
}
