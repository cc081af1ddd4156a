/// <summary>
/// Dispenses any JobMission type, adding nothing to the base dispensor.
/// </summary>
public class GenericJobDispensor : JobDispensor<JobMission>
{
    
}
