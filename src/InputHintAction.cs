/// <summary>
/// Callback that receives hint data and the Rewired player it concerns.
/// </summary>
public delegate void InputHintAction(InputHintData hintData, Rewired.Player player);
