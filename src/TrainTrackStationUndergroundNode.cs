/*
 * Opens the doors on one side of every underground train car when a train arrives at this station
 * node, and closes them when it leaves. bLeftSide selects the left or right doors, so each node
 * serves one platform side.
 */
using UnityEngine;

public class TrainTrackStationUndergroundNode : TrainTrackStationNode
{
    [SerializeField]
    private bool bLeftSide;

    public override void OnTrainEnteredStation(PlayerTrain playerTrain)
    {
        base.OnTrainEnteredStation(playerTrain);
        PlayerTrainUnderground[] trainCars = playerTrain.GetComponentsInChildren<PlayerTrainUnderground>();
        foreach (PlayerTrainUnderground car in trainCars)
        {
            if(bLeftSide)
            {
                car.SetLeftDoorsOpen(true);
            }
            else
            {
                car.SetRightDoorsOpen(true);
            }
        }
    }

    public override void OnTrainExitedStation(PlayerTrain playerTrain)
    {
        base.OnTrainExitedStation(playerTrain);
        PlayerTrainUnderground[] trainCars = playerTrain.GetComponentsInChildren<PlayerTrainUnderground>();
        foreach (PlayerTrainUnderground car in trainCars)
        {
            if (bLeftSide)
            {
                car.SetLeftDoorsOpen(false);
            }
            else
            {
                car.SetRightDoorsOpen(false);
            }
        }
    }
}
