/*
 * An empty job-information message for the destruction job: it writes and reads nothing, so
 * clients receive no extra state.
 */
using HawkNetworking;
using UnityEngine;

public class ConstructionDestructionJobInformation : IHawkMessage
{
    //================================================================================
    // IHawkMessage Interface
    //================================================================================
    public void Deserialize(HawkNetReader reader)
    {
    }
    public void Serialize(HawkNetWriter writer)
    {
    }
}
