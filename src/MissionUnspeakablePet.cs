/// <summary>
/// Three progress bits: seen the pet shop, first clue, and second clue.
/// </summary>
public enum MissionUnspeakablePet
{
    SeenPetShop = 1 << 0,
    FirstClue = 1 << 1,
    SecondClue = 1 << 2
}
