using HawkNetworking;

/// <summary>
/// One stage of the science machine. A large container that reaches the stage is handed to Arrive,
/// and it moves on once IsDone is true again.
/// </summary>
public abstract class MountainBaseScienceMachineBit : HawkNetworkBehaviour
{
    public abstract void Arrive(MountainBaseScienceLargeContainer container);

    public abstract bool IsDone();
}
