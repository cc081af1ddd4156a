/// <summary>
/// Gives one bit per ragdoll body part, eleven in all, from the hip at bit zero to the right lower
/// leg at bit ten.
/// </summary>
public enum RagdollAnimTargetType
{
    HipAnim = 1 << 0,
    ChestAnim = 1 << 1,
    HeadAnim = 1 << 2,
    LeftUpperArmAnim = 1 << 3,
    LeftLowerArmAnim = 1 << 4,
    RightUpperArmAnim = 1 << 5,
    RightLowerArmAnim = 1 << 6,
    LeftUpperLegAnim = 1 << 7,
    LeftLowerLegAnim = 1 << 8,
    RightUpperLegAnim = 1 << 9,
    RightLowerLegAnim = 1 << 10
}
