/// <summary>
/// Adds nothing to UIGenericPrompt; gives the canvas's respawn field its own type.
/// </summary>
public class UIRespawnPrompt : UIGenericPrompt
{
}
