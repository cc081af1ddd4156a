/// <summary>
/// Mirrors whether the object holder has something connected. On every peer it shows one list of
/// GameObjects and hides the other, and on the server only it switches the HIFI system on or off.
/// NetworkStart applies the current state once and then subscribes, so later connect and disconnect
/// events keep the scene in step.
/// </summary>
public class DressAsClownFuseBox : HawkNetworking.HawkNetworkSubBehaviour
{
  [UnityEngine.SerializeField]
  private ObjectHolder objectHolder;
  [UnityEngine.SerializeField]
  private UnityEngine.GameObject[] showWhenObjectConnected;
  [UnityEngine.SerializeField]
  private UnityEngine.GameObject[] hideWhenObjectConnected;
  [UnityEngine.SerializeField]
  private HIFISystem hIFISystem;

  public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);
    // The current state is applied before subscribing, so an object that was already connected
    // before network start is reflected too.
    this.OnObjectConnectedChanged(this.objectHolder.IsObjectConnected());
    this.objectHolder.onObjectConnectedChanged += new System.Action<bool>(this.OnObjectConnectedChanged);
  }

  private void OnObjectConnectedChanged(bool bConnected)
  {
    if (this.showWhenObjectConnected != null)
    {
      for (int index = 0; index < this.showWhenObjectConnected.Length; ++index)
        this.showWhenObjectConnected[index].SetActive(bConnected);
    }
    if (this.hideWhenObjectConnected != null)
    {
      for (int index = 0; index < this.hideWhenObjectConnected.Length; ++index)
        this.hideWhenObjectConnected[index].SetActive(!bConnected);
    }
    // The visuals update on every peer, but only the server drives the HIFI system.
    if (this.networkObject == null || !this.networkObject.IsServer() || !this.hIFISystem)
      return;
    this.hIFISystem.SetOn(bConnected);
  }
}
