/// <summary>
/// A byte-sized clothing category, with None as zero and Outfit as four.
/// </summary>
public enum ClothingSelectionType : byte
{
    None = 0,
    Hat = 1,
    Top = 2,
    Bottom = 3,
    Outfit = 4,
}
