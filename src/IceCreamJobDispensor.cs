/// <summary>
/// Dispenses IceCreamJobMission jobs using only the base dispensor's behaviour.
/// </summary>
public class IceCreamJobDispensor : JobDispensor<IceCreamJobMission>
{

}
