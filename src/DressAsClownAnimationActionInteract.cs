/// <summary>
/// Runs a one-time door-style animation that is synchronised over the network, then marks a mission
/// variable once the animation has finished and a local player is inside the room trigger.
/// Interacting sends a request to the server. The server, guarded by bPlayed, broadcasts ClientPlay
/// to every peer and also plays the animation itself. ClientPlay is skipped on the server, so the
/// host plays the animation once. The animator's finish event and later local room entries both run
/// CheckMission. RegisterRPCs must assign the RPC ids before they are sent, and NetworkStart stores
/// the network object that every send and the availability check depend on.
/// </summary>
public class DressAsClownAnimationActionInteract : ActionInteract, HawkNetworking.IHawkNetworkSubBehaviour
{
  [UnityEngine.SerializeField]
  private UnityEngine.Animator animator;
  [UnityEngine.SerializeField]
  private string triggerName = "tTrigger";
  [UnityEngine.SerializeField]
  private WobblyPlayerCharacterTrigger roomTrigger;
  [UnityEngine.SerializeField]
  private MissionCommonVarSetter missionVarSet;
  private byte RPC_SERVER_REQUEST_PLAY;
  private byte RPC_CLIENT_PLAY;
  private HawkNetworking.HawkNetworkObject networkObject;
  private bool bPlayed;
  private bool bAnimationComplete;

  public void NetworkPost(HawkNetworking.HawkNetworkObject networkObject)
  {
  }

  public void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
  {
    this.networkObject = networkObject;
    this.roomTrigger.onLocalPlayerEnter += new WobblyPlayerCharacterTrigger.WobblyPlayerCharacterTriggerCallback(this.OnLocalPlayerEnteredRoom);
  }

  public void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
  {
    this.RPC_SERVER_REQUEST_PLAY = networkObject.RegisterRPC(new HawkNetworking.HawkNetworkObject.RPCCallback(this.ServerRequestPlay));
    this.RPC_CLIENT_PLAY = networkObject.RegisterRPC(new HawkNetworking.HawkNetworkObject.RPCCallback(this.ClientPlay));
  }

  protected override void OnInteract(PlayerController playerController)
  {
    // Every peer, including the host, goes through the server request, so the server alone decides
    // whether the animation plays.
    this.networkObject.SendRPC(this.RPC_SERVER_REQUEST_PLAY, HawkNetworking.RPCRecievers.Server);
  }

  public void AnimationEvent_FinishedPlaying()
  {
    this.bAnimationComplete = true;
    this.CheckMission();
  }

  private void OnLocalPlayerEnteredRoom(PlayerCharacter playerCharacter)
  {
    // Entering the room before the animation ends does nothing here;
    // AnimationEvent_FinishedPlaying runs the check once it completes.
    if (!this.bAnimationComplete)
      return;
    this.CheckMission();
  }

  private void ServerPlayAnimation()
  {
    if (this.networkObject == null || !this.networkObject.IsServer() || this.bPlayed)
      return;
    // The RPC goes to All and the server also plays locally; ClientPlay's IsServer check stops the
    // server playing it twice.
    this.networkObject.SendRPC(this.RPC_CLIENT_PLAY, true, HawkNetworking.RPCRecievers.All);
    this.PlayAnimation_Internal();
  }

  private void PlayAnimation_Internal()
  {
    if (this.bPlayed)
      return;
    // The flag is set before the animator check, so the interaction becomes unavailable even when
    // no animator is assigned.
    this.bPlayed = true;
    if (!this.animator)
      return;
    this.animator.SetTrigger(this.triggerName);
  }

  private void CheckMission()
  {
    if (!this.roomTrigger.ContainsLocalPlayers())
      return;
    this.missionVarSet.Apply(true);
  }

  private void ServerRequestPlay(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
  {
    if (this.bPlayed)
      return;
    this.ServerPlayAnimation();
  }

  private void ClientPlay(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
  {
    if (this.networkObject.IsServer())
      return;
    this.PlayAnimation_Internal();
  }

  public override bool IsAvaliableToEnter(PlayerController playerController)
  {
    // Not offered before NetworkStart has stored the network object, or once the animation has
    // played.
    return base.IsAvaliableToEnter(playerController) && !this.bPlayed && this.networkObject != null;
  }
}
