/*
 * Plain holder grouping a large container, its rigidbody, and the machine stage it is at with that
 * stage's index.
 */
using HawkNetworking;
using UnityEngine;
using FMODUnity;

public class ContainerInstance
{
	public MountainBaseScienceLargeContainer instanceContainer;
    public Rigidbody rigidbody;
    public MountainBaseScienceMachineBit stage;
    public int stageIndex;
}
