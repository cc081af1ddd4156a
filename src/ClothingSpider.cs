/*
 * Clothing piece that copies the rotation of the real upper arms onto separate fake upper-arm
 * transforms every frame, and does nothing while any of the four is unassigned. It ignores input
 * and custom mask changes.
 */
using UnityEngine;

public class ClothingSpider : ClothingCustom
{
    [SerializeField]
    private Transform leftArmUpper;
    [SerializeField]
    private Transform rightArmUpper;

    [SerializeField]
    private Transform leftArmUpper_Fake;
    [SerializeField]
    private Transform rightArmUpper_Fake;

    protected override void Update()
    {
        base.Update();

        if (!leftArmUpper ||
            !rightArmUpper ||
            !leftArmUpper_Fake ||
            !rightArmUpper_Fake)
            return;

        leftArmUpper_Fake.rotation = leftArmUpper.rotation;
        rightArmUpper_Fake.rotation = rightArmUpper.rotation;
    }

    protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
        
    }
}
