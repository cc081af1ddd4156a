/// <summary>
/// Receives a player's hand-joint grab and release, and reports whether the object is grabbable.
/// </summary>
public interface IGrabInteract
{
    void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint);
    void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint);

    bool IsGrabable();
}
