/*
 * Carries no job information data and sends no bytes.
 */
using HawkNetworking;
using UnityEngine;

public class NewsRoundJobInformation : IHawkMessage
{
    public void Deserialize(HawkNetReader reader)
    {
    }

    public void Serialize(HawkNetWriter writer)
    {
    }
}
