/*
 * Server-side grabbing for one ragdoll hand. While the hand is pointing and holding nothing, each
 * physics step on the server attaches the first suitable collider near the anchor with a
 * ConfigurableJoint, and can steer the hand toward a nearby easy-grab target. SetPointing turns
 * the component on and off and drops any grip when pointing ends. ForceGrab builds the joint,
 * while ForceUngrab, a destroyed target or a joint break lead to OnUngrabGameObject for cleanup.
 * Grab and release are reported to the held object's IGrabInteract components and through
 * onGrabbed and onUngrabbed, and upper-arm collisions with the held object are ignored while it is
 * held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class RagdollHandJoint : MonoBehaviour {

  /// <summary>
  /// Radius of the sphere searched for something to grab directly; drawn magenta in OnDrawGizmos.
  /// </summary>
  private const float HandRadius = 0.15f;
  /// <summary>
  /// Larger radius used only to find easy-grab targets to steer toward; drawn green.
  /// </summary>
  private const float EasyHandRadius = 0.8f;

  /// <summary>
  /// Both limits evaluate to 50000 and are applied to force and torque only after the delay in
  /// SetBreakForce.
  /// </summary>
  private const float StaticBreakForce = 1e3f * 5e1f;
  private const float DynamicBreakForce = 1e3f * 5e1f;

  /// <summary>
  /// Invoked from OnObjectGrabbed with the held object, after its collisions with the upper arm are
  /// ignored.
  /// </summary>
  [NonSerialized]
  public Action<GameObject> onGrabbed;

  [NonSerialized]
  public Action<GameObject> onUngrabbed;

  [SerializeField]
  private Transform anchorTransform;

  /// <summary>
  /// Read only to keep both hands from steering toward the easy-grab target this other hand already
  /// holds.
  /// </summary>
  [SerializeField]
  private RagdollHandJoint otherHand;

  private PlayerBody playerBody;
  private PlayerCharacter playerCharacter;
  private PlayerCharacterInput playerCharacterInput;

  /// <summary>
  /// Last object released, set in OnUngrabGameObject and compared in OnJointBreak.
  /// </summary>
  private GameObject previousGrabbingObject;
  private GameObject grabbingObject;

  /// <summary>
  /// IEasyPlayerGrab found on or above the held object; the other hand reads it through
  /// GetGrabbingEasy.
  /// </summary>
  private IEasyPlayerGrab grabbingEasyGrab;

  /// <summary>
  /// Added to this hand's GameObject while holding and cleared by ForceUngrab; a non-null joint
  /// blocks new grabs in ForceGrab.
  /// </summary>
  private ConfigurableJoint handJoint;
  private IHandJointOverride grabbingOverride;

  private bool bIsGrabbing;
  /// <summary>
  /// True when the target had no rigidbody or a kinematic one.
  /// </summary>
  private bool bIsGrabbingStatic;
  private bool bIsPointing;
  /// <summary>
  /// Checked only by the FixedUpdate search; ForceGrab ignores it.
  /// </summary>
  private bool bIsAllowedToGrab = true;
  private bool bIsAllowedToPoint = true;

  /// <summary>
  /// Generated object carrying a kinematic body, used when the target has no rigidbody of its own;
  /// destroyed on release.
  /// </summary>
  private GameObject grabbingMadeObject;

  private new Rigidbody rigidbody;
  private RagdollUpperArm upperArm;

  /// <summary>
  /// Holds five entries, so each overlap query reports at most five colliders and drops the rest.
  /// </summary>
  private Collider[] hitCollidersCache = new Collider[5];
  private List<IGrabInteract> grabInteractCache = new();

  private Collider[] upperArmColliders;
  /// <summary>
  /// Static and shared by every hand, so it is cleared before each fill and only valid within that
  /// call.
  /// </summary>
  private static List<Collider> GrabbingColliderCache = new();
  /// <summary>
  /// Time of the last grab attempt or joint break; unforced grabs need 0.75 s to pass since then.
  /// </summary>
  private float time;

  private LayerMask allowedGrabbingMask;
  private LayerMask easyAllowedGrabbingMask;

  /// <summary>
  /// Reset to the current time on every step without a steering target, so steering lasts at most
  /// 0.5 s after a target first appears.
  /// </summary>
  private float easyGrabPlayingTime;

  private Collider myCollider;

  private PlayerController playerController;
  private PlayerControllerSettings playerControllerSettings;

  private SaveGameManager saveGameManager;

  /// <summary>
  /// Requires a RagdollUpperArm in the parents, because its colliders are read unconditionally.
  /// </summary>
  private void Awake() {
    playerBody = GetComponentInParent<PlayerBody>();

    playerCharacter = GetComponentInParent<PlayerCharacter>();
    playerCharacterInput = GetComponentInParent<PlayerCharacterInput>();

    upperArm = GetComponentInParent<RagdollUpperArm>();
    upperArmColliders = upperArm.GetComponents<Collider>();

    // Picks up a controller that is already assigned and subscribes for later ones; OnDestroy
    // unsubscribes.
    if (playerCharacter) {
      if (playerCharacter.GetPlayerController()) {
        OnPlayerControllerAssigned(playerCharacter.GetPlayerController());
      }

      playerCharacter.onPlayerControllerAssigned += OnPlayerControllerAssigned;
    }

    // The easy-grab mask also leaves out the Ragdoll layer, so ragdoll bodies are never steering
    // targets.
    allowedGrabbingMask = ~LayerMask.GetMask("Water",
                                             "WaterCollide",
                                             "OnlyRagdoll",
                                             "TransparentFX");
    easyAllowedGrabbingMask = ~LayerMask.GetMask("Ragdoll",
                                                 "Water",
                                                 "WaterCollide",
                                                 "OnlyRagdoll");

    // First collider on this object or a parent; hits already set to ignore it are skipped by both
    // searches.
    myCollider = GetComponentInParent<Collider>();

    // Stays disabled until SetPointing(true), so FixedUpdate does not run before then.
    enabled = false;

    rigidbody = GetComponent<Rigidbody>();

    saveGameManager = SaveGameManager.Instance;
  }

  private void OnPlayerControllerAssigned(PlayerController playerController) {
    this.playerController = playerController;
    if (playerController) {
      playerControllerSettings = playerController.GetPlayerControllerSettings();
    }
  }

  /// <summary>
  /// Searches only on the server, with controls enabled, while pointing, not holding and allowed to
  /// grab; a direct grab is tried before easy-hand steering.
  /// </summary>
  private void FixedUpdate() {
    if (!playerCharacter) {
      return;
    }

    if (playerCharacter.networkObject == null) {
      return;
    }

    if (!playerCharacter.networkObject.IsServer()) {
      return;
    }

    if (playerCharacterInput) {
      if (playerCharacterInput.IsControlsEnabled()) {
        if (!bIsGrabbing) {
          if (bIsPointing) {
            if (anchorTransform) {
              if (bIsAllowedToGrab) {
                if (playerBody) {
                  UpdateGrabbing();
                  UpdateEasyHand();
                }
              }
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Takes the first hit whose easy grab is enabled and whose easy-grab transform's IGrabInteract
  /// reports grabbable. For example, if a target appears at 10.0 s and the previous step stamped
  /// 9.98 s, velocity is overridden until about 10.48 s. After that it stays off until a step finds
  /// no target.
  /// </summary>
  private void UpdateEasyHand() {
    if (!playerControllerSettings) {
      return;
    }

    if (!playerControllerSettings.IsEasyGrabEnabled()) {
      return;
    }

    int hits = Physics.OverlapSphereNonAlloc(anchorTransform.position,
                                             EasyHandRadius,
                                             hitCollidersCache,
                                             easyAllowedGrabbingMask,
                                             QueryTriggerInteraction.Ignore);
    IEasyPlayerGrab easyGrab = null;
    for (int i = 0; i < hits; i++) {
      if (Physics.GetIgnoreCollision(myCollider, hitCollidersCache[i])) {
        continue;
      }

      // A candidate failing either check is cleared so the loop keeps looking.
      easyGrab = hitCollidersCache[i].GetComponentElseParent<IEasyPlayerGrab>();
      if (easyGrab != null) {
        if (easyGrab.IsEasyGrabEnabled()) {
          IGrabInteract grabInteract =
              easyGrab.GetEasyGrabTransform().GetComponentElseParent<IGrabInteract>();
          if (grabInteract.IsGrabable()) {
            break;
          }

          easyGrab = null;
          continue;
        }

        easyGrab = null;
      }
    }

    // Skips a target the other hand already holds, so both hands do not pull toward it.
    if (easyGrab != null && otherHand.GetGrabbingEasy() != easyGrab) {
      if (Time.time - easyGrabPlayingTime < 0.5f) {
        // Replaces the hand's velocity with 10 units per second aimed at the easy-grab transform.
        rigidbody.velocity = (easyGrab.GetEasyGrabTransform().transform.position -
                              rigidbody.position).normalized * 10;
      }
    } else {
      easyGrabPlayingTime = Time.time;
    }
  }

  /// <summary>
  /// Grabs the first hit that is not part of this player's body. Own-body hits carrying an
  /// EasyPlayerGrab instead push the hand toward that component, even when a grab follows in the
  /// same step.
  /// </summary>
  private void UpdateGrabbing() {
    int hits = Physics.OverlapSphereNonAlloc(anchorTransform.position,
                                             HandRadius,
                                             hitCollidersCache,
                                             allowedGrabbingMask,
                                             QueryTriggerInteraction.Ignore);
    Collider grabCollider = null;
    EasyPlayerGrab easyGrab = null;
    for (int i = 0; i < hits; i++) {
      if (Physics.GetIgnoreCollision(myCollider, hitCollidersCache[i])) {
        continue;
      }

      if (!hitCollidersCache[i].transform.IsChildOf(playerBody.transform)) {
        grabCollider = hitCollidersCache[i];
        break;
      }
      if (!easyGrab) {
        easyGrab = hitCollidersCache[i].GetComponent<EasyPlayerGrab>();
      }
    }

    if (easyGrab) {
      // Force scales with the distance, so an offset of 0.2 units gives a force of magnitude 0.2.
      Vector3 offset = easyGrab.transform.position - transform.position;
      rigidbody.AddForce(offset);
    }

    if (grabCollider) {
      GameObject grabbingObject = grabCollider.gameObject;
      ForceGrab(grabbingObject);
    }
  }

  /// <summary>
  /// Reapplies the current pointing state with bForce, so the enabled flag, ungrab and arm strength
  /// are all applied again.
  /// </summary>
  public void ResetPointing() {
    SetIsAllowedToPoint(true);
    SetPointing(IsPointing(), true);
  }

  /// <summary>
  /// Without bForce, an unchanged value or a disallowed pointing request is ignored. Anim strength
  /// or floppiness is applied only while the ragdoll is active.
  /// </summary>
  public void SetPointing(bool bIsPointing, bool bForce = false) {
    if (!bForce) {
      if (this.bIsPointing == bIsPointing) {
        return;
      }

      if (!bIsAllowedToPoint) {
        return;
      }
    }

    // Enabling the component is what starts the FixedUpdate search.
    enabled = bIsPointing;
    this.bIsPointing = bIsPointing;

    if (!bIsPointing) {
      ForceUngrab();
    }

    if (playerCharacter) {
      RagdollController ragdollController = playerCharacter.GetRagdollController();
      if (ragdollController) {
        if (ragdollController.IsActiveRagdoll()) {
          if (bIsPointing) {
            upperArm?.GiveAnimStrength();
          } else {
            upperArm?.GiveAnimFloppy();
          }
        }
      }
    }
  }

  /// <summary>
  /// Runs the release cleanup even when nothing is held; OnUngrabGameObject does nothing further if
  /// there is no held object.
  /// </summary>
  public void ForceUngrab() {
    if (handJoint) {
      Destroy(handJoint);
      handJoint = null;
    }

    OnUngrabGameObject();
  }

  /// <summary>
  /// Server only. localPositionToGrab, when given, becomes the joint's connected anchor; otherwise
  /// Unity configures it automatically.
  /// </summary>
  public void ForceGrab(GameObject attemptGrabObject,
                        Vector3? localPositionToGrab = null,
                        bool bForce = false) {
    if (!playerCharacter ||
        playerCharacter.networkObject == null ||
        !playerCharacter.networkObject.IsServer()) {
      return;
    }

    if (!anchorTransform) {
      return;
    }

    // Grabbing the held object again is a no-op, and so is passing null while nothing is held.
    if (attemptGrabObject == grabbingObject) {
      return;
    }

    // Switching targets releases the current one first, so only the cooldown below can still block
    // the new grab.
    if (bIsGrabbing) {
      ForceUngrab();
    }

    // For example, an attempt at 3.0 s blocks unforced attempts until 3.75 s. The stamp is updated
    // even if this attempt is rejected further down.
    if (!bIsGrabbing && !handJoint && (Time.time - time >= 0.75f || bForce)) {
      time = Time.time;
      if (attemptGrabObject) {
        // Refuses a hand whose own grabbing object is this hand, so two hands cannot grab each
        // other.
        RagdollUpperArm ragdollUpperArm =
            attemptGrabObject.GetComponentInParent<RagdollUpperArm>();
        if (ragdollUpperArm) {
          RagdollHandJoint ragdollHandJoint = ragdollUpperArm.GetRagdollHandJoint();
          if (ragdollHandJoint) {
            if (ragdollHandJoint.GetGrabbingObject() == gameObject) {
              return;
            }
          }
        }

        if (attemptGrabObject.GetComponent<WheelCollider>()) {
          return;
        }

        bool bCanGrab = true;
        // Any one IGrabInteract that is not grabbable vetoes the grab.
        UpdateGrabInteractCache(attemptGrabObject);

        foreach (IGrabInteract grabInteract in grabInteractCache) {
          if (!grabInteract.IsGrabable()) {
            bCanGrab = false;
            break;
          }
        }

        if (!bCanGrab) {
          return;
        }

        HawkNetworkBehaviour networkBehaviour =
            attemptGrabObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour) {
          // Removing before adding keeps the callback from being registered twice.
          networkBehaviour.onDestroy.RemoveCallback(OnGrabbingObjectDestroyed);
          networkBehaviour.onDestroy.AddCallback(OnGrabbingObjectDestroyed);
        }

        Rigidbody grabbingObjectRigidbody =
            attemptGrabObject.GetComponentElseParent<Rigidbody>();

        bool bIsMade = false;
        // Gives the joint a fixed kinematic body to connect to when the target has no rigidbody.
        if (!grabbingObjectRigidbody) {
          grabbingMadeObject = new GameObject("Grabbing");

          grabbingObjectRigidbody = grabbingMadeObject.gameObject.AddComponent<Rigidbody>();
          grabbingObjectRigidbody.isKinematic = true;
          bIsGrabbingStatic = true;

          bIsMade = true;
        } else {
          if (grabbingObjectRigidbody.isKinematic) {
            bIsGrabbingStatic = true;
          }
        }

        if (grabbingObjectRigidbody) {
          grabbingOverride = attemptGrabObject.GetComponentElseParent<IHandJointOverride>();

          handJoint = gameObject.AddComponent<ConfigurableJoint>();
          if (handJoint) {
            handJoint.axis = Vector3.forward;
            // Locked linear motion pins the hand anchor to the grabbed point.
            handJoint.xMotion = ConfigurableJointMotion.Locked;
            handJoint.yMotion = ConfigurableJointMotion.Locked;
            handJoint.zMotion = ConfigurableJointMotion.Locked;

            handJoint.projectionMode = JointProjectionMode.PositionAndRotation;

            handJoint.enablePreprocessing = false;
            handJoint.enableCollision = false;

            // Bodies are swapped only for an existing kinematic body, never for the generated one.
            handJoint.swapBodies = grabbingObjectRigidbody.isKinematic && !bIsMade;
            handJoint.anchor = anchorTransform.localPosition;

            // Both branches set the same value, 50000; until the coroutine runs, the joint keeps
            // Unity's default unbreakable limits.
            if (grabbingObjectRigidbody.isKinematic) {
              StartCoroutine(SetBreakForce(handJoint, StaticBreakForce));
            } else {
              StartCoroutine(SetBreakForce(handJoint, DynamicBreakForce));
            }

            // State is set before the angular setup so that IsGrabbingObject and its callers see
            // the grab in progress.
            grabbingObject = attemptGrabObject.gameObject;
            grabbingEasyGrab = grabbingObject.GetComponentElseParent<IEasyPlayerGrab>();
            bIsGrabbing = true;

            if (localPositionToGrab.HasValue) {
              handJoint.autoConfigureConnectedAnchor = false;
              handJoint.connectedAnchor = localPositionToGrab.Value;
            } else {
              handJoint.autoConfigureConnectedAnchor = true;
            }

            handJoint.connectedBody = grabbingObjectRigidbody;

            // Rotation is free for non-moveable or player targets and locked otherwise; the
            // 3-degree limits only matter if those axes become Limited.
            if (IsGrabbingNonPlayerMoveable() || IsGrabbingPlayer()) {
              handJoint.angularXMotion = ConfigurableJointMotion.Free;
              handJoint.angularYMotion = ConfigurableJointMotion.Free;
              handJoint.angularZMotion = ConfigurableJointMotion.Free;
            } else {
              handJoint.angularXMotion = ConfigurableJointMotion.Locked;
              handJoint.angularYMotion = ConfigurableJointMotion.Locked;
              handJoint.angularZMotion = ConfigurableJointMotion.Locked;

              SoftJointLimit limit = handJoint.lowAngularXLimit;
              limit.limit = 3;
              handJoint.lowAngularXLimit = limit;
              handJoint.highAngularXLimit = limit;

              handJoint.angularYLimit = limit;
              handJoint.angularZLimit = limit;
            }

            WorldDynamicObject worldDynamicObject =
                attemptGrabObject.GetComponentElseParent<WorldDynamicObject>();
            if (worldDynamicObject) {
              // Lets OnGrabbingObjectReplacement move the grip onto the replacement object.
              worldDynamicObject.onReplacement += OnGrabbingObjectReplacement;
            }

            OnObjectGrabbed(grabbingObject);
            // A local copy that shadows the field; the loop stops once a callback changes which
            // object is held.
            GameObject previousGrabbingObject = grabbingObject;
            for (int i = 0; i < grabInteractCache.Count; ++i) {
              IGrabInteract grabInteract = grabInteractCache[i];
              grabInteract?.OnPlayerArmGrab(playerCharacter, this);

              if (grabbingObject != previousGrabbingObject) {
                //this Grabbed object has been ungrabbed or has been replaced, don't bother with
                //processing anymore complete events
                break;
              }
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Runs before any IGrabInteract callback, so collisions are already ignored when those callbacks
  /// run.
  /// </summary>
  private void OnObjectGrabbed(GameObject grabbingObject) {
    GrabbingColliderCache.Clear();
    grabbingObject.GetComponentsInChildren(GrabbingColliderCache);
    SetIgnoreUpperArmColliders(true, GrabbingColliderCache);

    onGrabbed?.Invoke(grabbingObject);
  }

  /// <summary>
  /// Covers every pair, so 3 arm colliders and 4 object colliders make 12 IgnoreCollision calls.
  /// </summary>
  private void SetIgnoreUpperArmColliders(bool bIgnore, List<Collider> colliders) {
    for (int j = 0; j < upperArmColliders.Length; j++) {
      for (int i = 0; i < colliders.Count; i++) {
        Physics.IgnoreCollision(upperArmColliders[j], colliders[i], bIgnore);
      }
    }
  }

  /// <summary>
  /// Waits one fixed step and one frame, and restores collisions only if the object was not grabbed
  /// again in the meantime.
  /// </summary>
  private IEnumerator RestoreUpperArmColliders(GameObject ungrabbedObject) {
    yield return new WaitForFixedUpdate();
    yield return null;
    if (ungrabbedObject && grabbingObject != ungrabbedObject) {
      GrabbingColliderCache.Clear();
      ungrabbedObject.GetComponentsInChildren(GrabbingColliderCache);
      SetIgnoreUpperArmColliders(false, GrabbingColliderCache);
    }
  }

  private void OnGrabbingObjectDestroyed(HawkNetworkBehaviour networkBehaviour) {
    ForceUngrab();
  }

  /// <summary>
  /// The joint may be destroyed during the 0.7 s wait, so it is checked before use.
  /// </summary>
  private IEnumerator SetBreakForce(Joint joint, float breakForce) {
    yield return new WaitForSeconds(0.7f);
    if (joint) {
      joint.breakForce = breakForce;
      joint.breakTorque = breakForce;
    }
  }

  /// <summary>
  /// Unity calls this when a joint on this object breaks; recording the time starts the grab
  /// cooldown.
  /// </summary>
  private void OnJointBreak(float breakForce) {
    time = Time.time;
    if (handJoint && previousGrabbingObject != handJoint.connectedBody) {
      OnUngrabGameObject();
    }
  }

  /// <summary>
  /// Grab state is cleared first; the rest runs only when an object was held.
  /// </summary>
  private void OnUngrabGameObject() {
    bIsGrabbing = bIsGrabbingStatic = false;
    grabbingOverride = null;
    if (grabbingMadeObject) {
      Destroy(grabbingMadeObject);
      grabbingMadeObject = null;
    }

    if (grabbingObject) {
      WorldDynamicObject worldDynamicObject =
          grabbingObject.GetComponentElseParent<WorldDynamicObject>();
      if (worldDynamicObject) {
        worldDynamicObject.onReplacement -= OnGrabbingObjectReplacement;
      }

      HawkNetworkBehaviour networkBehaviour =
          grabbingObject.GetComponentElseParent<HawkNetworkBehaviour>();
      if (networkBehaviour) {
        networkBehaviour.onDestroy.RemoveCallback(OnGrabbingObjectDestroyed);
      }

      if (grabbingObject) {
        StartCoroutine(RestoreUpperArmColliders(grabbingObject));
      }

      // The released object is kept so the release callbacks and onUngrabbed can still be given it
      // after the fields are cleared.
      previousGrabbingObject = grabbingObject;
      grabbingObject = null;
      grabbingEasyGrab = null;

      UpdateGrabInteractCache(previousGrabbingObject);
      foreach (IGrabInteract grabInteract in grabInteractCache) {
        if (grabInteract != null) {
          grabInteract.OnPlayerArmRelease(playerCharacter, this);
        }
      }

      onUngrabbed?.Invoke(previousGrabbingObject);
    }
  }

  /// <summary>
  /// Server only. If the held object was itself the WorldDynamicObject, the replacement root is
  /// grabbed; otherwise the first descendant with the same name is. The grab is forced so the
  /// cooldown does not block it.
  /// </summary>
  private void OnGrabbingObjectReplacement(HawkNetworkObject replacementObject) {
    if (handJoint) {
      if (replacementObject != null) {
        if (replacementObject.IsServer()) {
          HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();
          if (networkBehaviour != null) {
            string objectName = grabbingObject.name;

            bool bStillChild =
                !grabbingObject.GetComponent<WorldDynamicObject>();
            GameObject replace = null;

            if (bStillChild) {
              Transform[] networkTransforms =
                  networkBehaviour.GetComponentsInChildren<Transform>();
              foreach (Transform networkTransform in networkTransforms) {
                if (networkTransform.gameObject.name == objectName) {
                  replace = networkTransform.gameObject;
                  break;
                }
              }
            } else {
              replace = networkBehaviour.gameObject;
            }

            if (replace) {
              ForceGrab(replace, null, true);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Releases any grip and unsubscribes from the controller event added in Awake.
  /// </summary>
  private void OnDestroy() {
    ForceUngrab();

    if (playerCharacter) {
      playerCharacter.onPlayerControllerAssigned -= OnPlayerControllerAssigned;
    }
  }

  public bool IsPointing() {
    return bIsPointing;
  }

  public bool IsGrabbing() {
    return bIsGrabbing;
  }

  public bool IsGrabbingStaticObject() {
    return bIsGrabbingStatic;
  }

  /// <summary>
  /// An override on the held object decides; otherwise static targets and vehicles count as
  /// non-moveable.
  /// </summary>
  public bool IsGrabbingNonPlayerMoveable() {
    if (grabbingOverride != null) {
      return grabbingOverride.IsPlayerNonMoveable();
    }
    return bIsGrabbingStatic || IsGrabbingVehicle();
  }

  public bool IsGrabbingObject() {
    return IsGrabbing() && handJoint && handJoint.connectedBody;
  }

  public bool IsGrabbingVehicle() {
    if (IsGrabbingObject() &&
        handJoint.connectedBody.GetComponentElseParent<PlayerVehicle>()) {
      return true;
    }

    return false;
  }

  public bool IsGrabbingPlayer() {
    return IsGrabbingObject() &&
           handJoint.connectedBody.GetComponentInParent<PlayerBody>() != null;
  }

  public PlayerBody GetGrabbingPlayer() {
    if (IsGrabbingObject()) {
      return handJoint.connectedBody.GetComponentInParent<PlayerBody>();
    }
    return null;
  }

  public GameObject GetGrabbingObject() {
    return grabbingObject;
  }

  public IEasyPlayerGrab GetGrabbingEasy() {
    return grabbingEasyGrab;
  }

  public RagdollUpperArm GetRagdollUpperArm() {
    return upperArm;
  }

  public PlayerCharacter GetPlayerCharacter() {
    return playerCharacter;
  }

  public void SetIsAllowedToGrab(bool bIsAllowedToGrab) {
    this.bIsAllowedToGrab = bIsAllowedToGrab;
  }

  public void SetIsAllowedToPoint(bool bIsAllowedToPoint) {
    this.bIsAllowedToPoint = bIsAllowedToPoint;
  }

  public void SetMass(float mass) {
    foreach (RagdollPart ragdollPart in upperArm.GetComponentsInChildren<RagdollPart>()) {
      ragdollPart.SetMass(mass);
    }
  }

  public void DefaultMass() {
    foreach (RagdollPart ragdollPart in upperArm.GetComponentsInChildren<RagdollPart>()) {
      ragdollPart.DefaultMass();
    }
  }

  public Rigidbody GetGrabbingObjectRigidbody() {
    if (handJoint) {
      return handJoint.connectedBody;
    }
    return null;
  }

  /// <summary>
  /// Matches the held object itself, any transform under its network behaviour, or, without one,
  /// any transform under a rigidbody in its children.
  /// </summary>
  public bool IsGrabbingObject(GameObject value) {
    if (!grabbingObject) {
      return false;
    }

    if (grabbingObject == value) {
      return true;
    }

    HawkNetworkBehaviour networkBehaviour =
        grabbingObject.GetComponentElseParent<HawkNetworkBehaviour>();
    if (networkBehaviour) {
      Transform[] networkTransforms = networkBehaviour.GetComponentsInChildren<Transform>();
      foreach (Transform networkTransform in networkTransforms) {
        if (networkTransform.gameObject == value) {
          return true;
        }
      }

      return false;
    }

    Rigidbody[] rigidbodies = grabbingObject.GetComponentsInChildren<Rigidbody>();
    foreach (Rigidbody currentRigidbody in rigidbodies) {
      if (currentRigidbody && value) {
        Transform[] transforms = currentRigidbody.GetComponentsInChildren<Transform>();
        foreach (Transform transform in transforms) {
          if (transform == value.transform) {
            return true;
          }
        }
      }
    }

    return false;
  }

  /// <summary>
  /// Uses the object's own components; only when there are none does it search the parents,
  /// including inactive ones.
  /// </summary>
  private void UpdateGrabInteractCache(GameObject grabbingObject) {
    grabInteractCache.Clear();
    grabbingObject.GetComponents(grabInteractCache);
    if (grabInteractCache.Count == 0) {
      grabbingObject.GetComponentsInParent(true, grabInteractCache);
    }
  }

  private void OnDrawGizmos() {
    if (anchorTransform) {
      Gizmos.color = Color.magenta;
      Gizmos.DrawWireSphere(anchorTransform.position, HandRadius);

      Gizmos.color = Color.green;
      Gizmos.DrawWireSphere(anchorTransform.position, EasyHandRadius);
    }
  }

  public Transform GetAnchorTransform() {
    return anchorTransform;
  }
}
