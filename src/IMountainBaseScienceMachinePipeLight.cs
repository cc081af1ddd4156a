/// <summary>
/// Sets a pipe light on the server, with resetSeconds defaulting to one.
/// </summary>
public interface IMountainBaseScienceMachinePipeLight
{
    void ServerSetLight(ScienceMachinePipeLight pipeLight, float resetSeconds = 1f);
}
