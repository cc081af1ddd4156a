/// <summary>
/// Breaks in response to the given RockMachine.
/// </summary>
public interface IRockMachineBreakable
{
    void Break(RockMachine rockMachine);
}
