/*
 * Gives a networked physics prop its impact sounds, water handling, grab tracking and destruction.
 * Setup runs in two steps: Awake caches the Rigidbody and puts scene objects to sleep, then
 * NetworkStart defers PerFrameStart, which sets the layer, caches the FMOD ImpactSurface parameter
 * id and sets bAwake. Impact sounds come from collisions and are broadcast by the server. The
 * server can destroy the object after it sits in deep water, or through DestroyGameObject; clients
 * then run ClientOnObjectDestroyed, which hides the object and notifies listeners and child
 * DynamicObjectDestroy components. Grab callbacks keep a list of hand joints and the last grabbing
 * player.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using HawkNetworking;
using NWH.DWP2.WaterObjects;
using UnityEngine;
using UnityEngine.Serialization;

[RequireComponent(typeof(WorldDynamicObject))]
public class DynamicObject : HawkNetworkBehaviour, IWaterInteract, IExplode, IGrabInteract, IDestoryGameObject, IEasyPlayerGrab {
  private const float MinForceForImpact = 6f;
  private const float MinImpactTimeInterval = 0.3f;
  /// <summary>
  /// Shared by every instance and resolved by name only while it still holds 0.
  /// </summary>
  private static LayerMask DynamicObjectLayer;
  [SerializeField]
  [FMODUnity.EventRef]
  private string impactSoundEvent = "event:/Impacts/Impacts_Generic";
  [SerializeField]
  private bool bImpactSoundEnabled = true;
  [SerializeField]
  private bool bEasyGrabEnabled = true;
  public System.Action<DynamicObject> onDynamicObjectDestroyed;
  private byte RPC_CLIENT_PLAY_IMPACT_ONE_SHOT;
  private byte RPC_CLIENT_ON_OBJECT_DESTROYED;
  [SerializeField]
  private Transform overrideEasyGrabTransform;
  private PARAMETER_ID impactSoundEvent_ImpactSurface;
  private bool bAwake;
  private Rigidbody rigidbody;
  private float impactTime;
  private WaterMask waterMask;
  /// <summary>
  /// Hand joints that currently hold this object. List.Add allows duplicates, and Remove takes out
  /// only the first match.
  /// </summary>
  private List<RagdollHandJoint> grabbers = new List<RagdollHandJoint>();
  private bool bIsGrabable = true;
  private PlayerController lastGrabber;
  protected WorldDynamicObject worldDynamicObject;
  private bool bOverrideDestoryInWater;
  private WaterObject[] waterObjects;
  private bool bOptimized;
  /// <summary>
  /// Non-null only while the deep-water destroy timer runs, so a second water entry cannot start
  /// another timer.
  /// </summary>
  private Coroutine inWaterDestroyCoroutine;
  private void PerFrameStart() {
    // PerFrameStart runs later than NetworkStart, so the object may already be destroyed by the
    // time it is called.
    if(this){
      worldDynamicObject = GetComponent<WorldDynamicObject>();
      if(DynamicObjectLayer==0){DynamicObjectLayer = LayerMask.NameToLayer("DynamicObject");}
      gameObject.layer = DynamicObjectLayer;

      if (bImpactSoundEnabled && impactSoundEvent!=null && impactSoundEvent.Length > 0){
        FMOD.Studio.EventDescription eventDescription = FMODUnity.RuntimeManager.GetEventDescription(impactSoundEvent);
        if(eventDescription.isValid()) {
          eventDescription.getParameterDescriptionByName("ImpactSurface", out PARAMETER_DESCRIPTION outParamDesc);
          impactSoundEvent_ImpactSurface = outParamDesc.id;
        } 
      }
      // Until this is set, PlayImpactOneShot_Internal returns at once, so impacts before the
      // deferred start make no sound.
      bAwake = true;
    }
  }
  public void ForceUngrabAll(){
    // Walks backwards so that if ForceUngrab takes the joint out of grabbers, the entries not yet
    // visited keep their indices.
    for (var i = grabbers.Count - 1; i >= 0; i--) {
      RagdollHandJoint handJoint = grabbers[i];
      if (handJoint) {
        handJoint.ForceUngrab();
      }
    }
  }
  protected override void OnValidate() {
    base.OnValidate();
  }
  /// <summary>
  /// Editor-only Reset callback: makes sure the object has a HawkTransformSync, adding one if it is
  /// missing.
  /// </summary>
  private void Reset() {
    HawkTransformSync transformSync = GetComponent<HawkTransformSync>();
    if (!transformSync) {
      gameObject.AddComponent<HawkTransformSync>();
    }
  }
  protected override void Awake() {
    base.Awake();
    rigidbody = GetComponentInChildren<Rigidbody>();
    // Scene-placed objects start asleep so they do not simulate until something wakes them, for
    // example OnPlayerArmRelease.
    if (IsSceneObject()) {
      if (rigidbody != null) {
        rigidbody.Sleep();
      }
    }
  }
  protected override void NetworkStart(HawkNetworkObject networkObject){
    base.NetworkStart(networkObject);
    PerFrameManager.Run(PerFrameStart);
  }
  protected override void RegisterRPCs(HawkNetworkObject networkObject){
    base.RegisterRPCs(networkObject);
    RPC_CLIENT_PLAY_IMPACT_ONE_SHOT = networkObject.RegisterRPC(ClientPlayImpactOneShot);
    RPC_CLIENT_ON_OBJECT_DESTROYED = networkObject.RegisterRPC(ClientOnObjectDestroyed);
  }
  protected override void OnDestroy() {
    base.OnDestroy();
  }
  public void DestroyGameObject() {
    // Only the server may destroy. Clients are told first through the RPC, and then the network
    // object is destroyed.
    if (networkObject == null || !networkObject.IsServer()) {
      return;
    }
    networkObject.SendRPC(RPC_CLIENT_ON_OBJECT_DESTROYED, RPCRecievers.Target);
    networkObject.Destroy(2);
  }
  public void PlayImpactOneShot(WobblySurface surface) {
    if (!bImpactSoundEnabled) {
      return;
    }
    if (surface == WobblySurface.None) {
      return;
    }
    // Every caller plays the sound locally. Only the server also sends it unreliably to all
    // receivers, as a byte holding the surface.
    PlayImpactOneShot_Internal(surface);
    if (networkObject != null && networkObject.IsServer()) {
      networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_IMPACT_ONE_SHOT, RPCRecievers.All, new object[] {(byte)surface});
    }
  }
  private void PlayImpactOneShot_Internal(WobblySurface surface) {
    if(!bAwake){return;}
    if (!bImpactSoundEnabled || !worldDynamicObject) {
      return;
    }
    if (impactSoundEvent != null && impactSoundEvent.Length > 0) {
      EventInstance eventInstance = FMODUnity.RuntimeManager.CreateInstance(impactSoundEvent);
      // The surface enum value is passed as the float value of the cached ImpactSurface parameter.
      eventInstance.setParameterByID(impactSoundEvent_ImpactSurface, (float)(byte)surface);
      FMODUnity.RuntimeManager.AttachInstanceToGameObject(eventInstance, worldDynamicObject.GetWorldTransform());
      eventInstance.start();
      // Releasing right after start lets FMOD free the instance once the one-shot finishes.
      eventInstance.release();
    }
  }
  public void SimulatePlatformPhysics(Platform platform) {
    // Only conveyor belts drive the object, by overwriting its velocity with the platform's
    // velocity.
    if (platform is ConveyorBeltPlatform && rigidbody) {
      Vector3 velocity = platform.GetVelocity();
      rigidbody.velocity = velocity;
    }
  }
  public void Explode(ExplodeData data) {
    data.ApplyForce(rigidbody);
  }
  public void OnExternalCollisionEnter(Collision collision) {
    OnCollisionEnter(collision);
  }
  private void OnCollisionEnter(Collision collision) {
    // Needs a relative speed of at least 6 and at least 0.3 s since the last accepted impact.
    // Example: hits at t=1.0 (speed 8) and t=1.35 play, while a speed-10 hit at t=1.2 is ignored.
    // The timer resets even when no surface is found.
    if (collision.relativeVelocity.magnitude >= MinForceForImpact && Time.time - impactTime >= MinImpactTimeInterval) {
      impactTime = Time.time;
      if (WobblySurfaceMaterial.HandleCollisionEvent(collision, out WobblySurface surface)) {
        PlayImpactOneShot(surface);
      }
    }
  }
  public void OnEnteredWater(Water water, Collider collider) {
    // This call fills the waterObjects cache, so hasWaterObjects below reflects the children.
    SetWaterObjectsEnabled(true);
    // Inside a WaterMask the object gets no splash and no destroy timer.
    if (!waterMask) {
      if (worldDynamicObject) {
        bool hasWaterObjects = waterObjects!=null && waterObjects.Length > 0;
        if(networkObject != null && networkObject.IsServer()) {
          // The server starts the 4-second destroy timer only in deep water, without an override,
          // without buoyancy WaterObjects, and when no timer is already running.
          if (!bOverrideDestoryInWater && !hasWaterObjects && water && water.IsDeep() && (inWaterDestroyCoroutine == null)) {
            inWaterDestroyCoroutine = StartCoroutine(DestroyDynamicObjectInWaterEnumerator());
          }
        }
        if (rigidbody) {
          Transform worldTransform = worldDynamicObject.GetWorldTransform();
          if (worldTransform) {
            // Splash strength comes from the Rigidbody's current speed.
            water.PlaySplash(worldTransform.position, rigidbody.velocity.magnitude);
          }
        }
      }
    }
  }
  public void OnExitedWater(Water water, Collider collider) {
    SetWaterObjectsEnabled(false);
    // Leaving the water before the 4 s pass cancels the pending destroy.
    if (inWaterDestroyCoroutine != null) {
      StopCoroutine(inWaterDestroyCoroutine);
      inWaterDestroyCoroutine = null;
    }
  }
  private IEnumerator DestroyDynamicObjectInWaterEnumerator() {
    float time = Time.time;
    while (Time.time - time < 4f) {
      yield return null;
    }
    networkObject.Destroy();
  }
  private void ClientOnObjectDestroyed(HawkNetReader reader, HawkRPCInfo info) {
    gameObject.SetActive(false);
    onDynamicObjectDestroyed?.Invoke(this);
    // Passing true includes inactive children. This is needed because the object was just
    // deactivated above.
    DynamicObjectDestroy[] destroys = GetComponentsInChildren<DynamicObjectDestroy>(true);
    foreach (var destroy in destroys) {
      destroy.OnDynamicObjectDestroy(this);
    }
  }
  private void ClientPlayImpactOneShot(HawkNetReader reader, HawkRPCInfo info) {
    WobblySurface surface = (WobblySurface)reader.ReadByte();
    PlayImpactOneShot_Internal(surface);
  }
  public void OnEnteredWaterMask(WaterMask waterMask, Collider collider) {
    this.waterMask = waterMask;
  }
  public void OnExitedWaterMask(WaterMask waterMask, Collider collider) {
    this.waterMask = null;
  }
  public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint){
    grabbers.Add(handJoint);
    // The last grabber is recorded on both grab and release, so it holds the most recent player to
    // touch the object.
    SetLastGrabber(character.GetPlayerController());
  }
  public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint){
    grabbers.Remove(handJoint);
    SetLastGrabber(character.GetPlayerController());
    if(rigidbody){
      // Wakes the body so that a released object falls even if it was asleep.
      rigidbody.WakeUp();
    }
  }
  public Transform GetEasyGrabTransform(){
    // Falls back to the object's own transform and stores that result for later calls.
    if (!overrideEasyGrabTransform) {
      overrideEasyGrabTransform = transform;
    }
    return overrideEasyGrabTransform;
  }
  private void SetWaterObjectsEnabled(bool bEnabled) {
    // Cached on the first call. WaterObject children added later are not picked up.
    if (waterObjects == null) {
      waterObjects = GetComponentsInChildren<WaterObject>();
    }
    for (int i = 0; i < waterObjects.Length; i++) {
      waterObjects[i].enabled = bEnabled;
    }
  }
  public void SetOverrideDestroyInWater(bool bOverrideDestoryInWater) {
    this.bOverrideDestoryInWater = bOverrideDestoryInWater;
  }
  public void SetImpactSound(string sound) {
    impactSoundEvent = sound;
  }
  public bool IsGrabable(){ 
    return bIsGrabable; 
  }
  public PlayerController GetLastGrabber(){
    return lastGrabber;
  }
  /// <summary>
  /// Returns the owner of the earliest hand joint still in the list, or null when the list is empty
  /// or that joint or its character is gone.
  /// </summary>
  public PlayerController GetFirstGrabber(){
    if (grabbers.Count > 0) {
      RagdollHandJoint handJoint = grabbers[0];
      if (handJoint) {
        PlayerCharacter playerCharacter = handJoint.GetPlayerCharacter();
        if (playerCharacter) {
          return playerCharacter.GetPlayerController();
        }
      }
    }
    return null;
  }
  public void SetOptimized(bool bOptimized) {
    // Returns early when the value is unchanged, or when there is no Rigidbody, which leaves the
    // state untouched.
    if(this.bOptimized == bOptimized) { return; }
    if (!rigidbody) {
      return;
    }
    if (bOptimized) {
      float linearVelocityMag = rigidbody.velocity.magnitude;
      // Freezes the body only when both linear and angular speed are below 0.2. Example: a speed
      // of 0.3 returns without updating bOptimized, so a later call retries.
      if (linearVelocityMag >= 0.2f) {
        return;
      }
      float angularVelocityMag = rigidbody.angularVelocity.magnitude;
      if (angularVelocityMag >= 0.2f) {
        return;
      }
      rigidbody.isKinematic = true;
    } else {
      rigidbody.isKinematic = false;
    }
    this.bOptimized = bOptimized;
  }
  public void SetLastGrabber(PlayerController playerController){
    lastGrabber = playerController;
  }
  public void SetIsGrabable(bool bIsGrabable) {
    this.bIsGrabable = bIsGrabable;
  }
  /// <summary>
  /// Returns the live list, so callers see and affect later changes.
  /// </summary>
  public List<RagdollHandJoint> GetGrabbers(){
    return grabbers;
  }
  public bool HasGrabbers(){
    return grabbers.Count > 0;
  }
  public Rigidbody GetRigidbody(){
    return rigidbody;
  }
  public GameObject GetGameObject() {
    return gameObject;
  }
  public bool IsEasyGrabEnabled() {
    return bEasyGrabEnabled;
  }
}
