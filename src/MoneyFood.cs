/// <summary>
/// Food that also notifies a Chicken eater through OnMoneyEaten; other animals get only base
/// behaviour.
/// </summary>
public class MoneyFood : Food
{
    protected override void OnFoodEaten(Animal animal)
    {
        base.OnFoodEaten(animal);

        Chicken chicken = animal as Chicken;
        if (chicken)
        {
            chicken.OnMoneyEaten(this);
        }
    }
}
