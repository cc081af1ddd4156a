/// <summary>
/// Ore kinds, with None as zero followed by five ores.
/// </summary>
public enum MineOreType
{
    None,
    Gold,
    Diamond,
    Uranium,
    Iron,
    Ghost
}
