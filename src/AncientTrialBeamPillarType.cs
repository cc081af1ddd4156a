/// <summary>
/// Numbered 0 to 3 in declaration order, starting with SunRise.
/// </summary>
public enum AncientTrialBeamPillarType
{
    SunRise, // Light Beam pillars
    Midday,
    SunSet,
    MidNight,
}
