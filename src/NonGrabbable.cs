/// <summary>
/// Implements the grab interface by refusing every grab and ignoring grab and release
/// notifications.
/// </summary>
public class NonGrabbable : UnityEngine.MonoBehaviour, IGrabInteract
{
    public bool IsGrabable()
    {
        return false;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }
}
