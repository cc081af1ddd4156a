/// <summary>
/// Two farm setup hooks, one before and one after job start, each receiving the FarmJobSystem.
/// </summary>
public interface IFarmJobDispensor
{
    void FarmSetup_PreJobStart(FarmJobSystem farmJobSystem);
    void FarmSetup_PostJobStart(FarmJobSystem farmJobSystem);
}
