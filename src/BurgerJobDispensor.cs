/// <summary>
/// Links the base dispensor to BurgerJobMission and adds no behaviour of its own.
/// </summary>
public class BurgerJobDispensor : JobDispensor<BurgerJobMission>
{

}
