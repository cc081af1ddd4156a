/// <summary>
/// Four counted things, valued zero to three.
/// </summary>
public enum PromptCounterType
{
    Present,
    Snowman,
    ToxicWasteBarrelsFed,
    CandyCanes
}
