/*
 * Reports whether the referenced rocket test has been tested, or, with bTrueIfTested cleared,
 * whether it has not.
 */
using UnityEngine;

public class PredicateRocketTest : PredicateComponent
{
    [SerializeField]
    private MountainBaseRocketTest rocketTest;

    [SerializeField]
    private bool bTrueIfTested = true;

    public override bool IsTrue()
    {
        if (bTrueIfTested)
        {
            // A missing rocketTest yields false in both modes, so clearing the flag does not
            // invert that case.
            if (!rocketTest)
            {
                return false;
            }
            return rocketTest.HasTested();
        }
        else
        {
            if (!rocketTest)
            {
                return false;
            }
            return !rocketTest.HasTested();
        }
    }
}
