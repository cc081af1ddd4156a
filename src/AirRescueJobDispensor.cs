/// <summary>
/// Works exactly like a hospital dispensor, with its clothing reward; only the type is different.
/// </summary>
public class AirRescueJobDispensor : HospitalJobDispensor
{

}
