/// <summary>
/// Names four bridge beams, numbered 01 to 04, with ordinal values 0 to 3.
/// </summary>
public enum AncientTrialBridgeBeamType
{
    Beam_01,
    Beam_02,
    Beam_03,
    Beam_04
}
