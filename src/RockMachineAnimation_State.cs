/// <summary>
/// Two animation states: moving into processing and moving back out.
/// </summary>
public enum RockMachineAnimation_State
{
    ToProcessing,
    FromProcessing,
}
