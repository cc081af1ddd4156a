/// <summary>
/// Dialog kinds: None at zero, then Normal, then Interrupt.
/// </summary>
public enum NPCDialogType
{
    None,
    Normal,
    Interrupt
}
