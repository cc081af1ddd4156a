/// <summary>
/// Plays one dialog asset on an NPC dialog component with the chosen type, passing true as the
/// third argument only for Interrupt.
/// </summary>
[System.Serializable]
public class DressAsClownKidsRandomTalkingData
{
  [UnityEngine.SerializeField]
  private PlayerNPCDialog npcDialog;
  [UnityEngine.SerializeField]
  private NPCDialogType dialogType = NPCDialogType.Normal;
  [UnityEngine.SerializeField]
  private NPCDialogScriptableObject dialog;

  public void Play()
  {
    // Skipped when either the dialog component or the dialog asset is unassigned.
    if (!this.npcDialog || !this.dialog)
      return;
    this.npcDialog.PlayDialog(this.dialog, this.dialogType, this.dialogType == NPCDialogType.Interrupt);
  }
}
