/*
 * Dispenses taxi missions with the base dispensor behaviour unchanged.
 */
using HawkNetworking;
using UnityEngine;

public class TaxiJobDispensor : JobDispensor<TaxiJobMission>
{
}
