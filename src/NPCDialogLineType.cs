/// <summary>
/// The tone of a dialog line, either Normal at zero or Angry.
/// </summary>
public enum NPCDialogLineType
{
    Normal,
    Angry
}
