/// <summary>
/// A track node where trains stop. A train's AI tells the station when the train has stopped at it
/// and when it leaves again; stations that act on it (doors, ...) override these.
/// </summary>
public class TrainTrackStationNode : TrainTrackNode
{
    public virtual void OnTrainEnteredStation(PlayerTrain playerTrain)
    {
    }

    public virtual void OnTrainExitedStation(PlayerTrain playerTrain)
    {
    }
}
