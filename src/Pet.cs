/*
 * Holds a pet's owner, name, colour and identity, and shows its name tag and minimap icon. Awake
 * subscribes to PetMovement following changes; Setup stores the owner and refreshes the icon. The
 * server sets the name and sends it to other clients over RPC. The name tag prefab is loaded
 * asynchronously through Addressables, and its visibility follows the saved options whenever
 * settings are applied.
 */
using System;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
[RequireComponent(typeof(PetMovement))]
[RequireComponent(typeof(PetSound))]
[RequireComponent(typeof(PlayerVisibilityRenderer))]
[RequireComponent(typeof(PropColour))]
[RequireComponent(typeof(PetRenderer))]
public class Pet : HawkNetworkBehaviour {
  public delegate void PetOwnerDelegate(PlayerController petOwner);
  /// <summary>
  /// Height in world units added above the renderer bounds when placing the name tag.
  /// </summary>
  private const float NameOffset = 0.5f;
  public PetOwnerDelegate onPetOwnerChanged;
  private byte RPC_CLIENT_SET_PET_NAME;
  [SerializeField]
  private string petDefaultName = "Default Name";
  [SerializeField]
  private Sprite minimapIconSprite;
  [SerializeField]
  private Transform petNameOverrideAnchor;
  private PlayerController petOwner;
  private PetMovement petMovement;
  private PropColour propColour;
  private CharacterNameTag petNameTag;
  private bool bPetNameCreation;
  private PetRenderer petRenderer;
  private GUIDComponent guidComponent;
  private MinimapIcon minimapIcon;
  private string petName;
  private bool bPetNameVisible;
  private MinimapIconMapInfo mapInfo;
  protected override void Awake(){
    base.Awake();
    petMovement = GetComponent<PetMovement>();
    petRenderer = GetComponent<PetRenderer>();
    if (petMovement) {
      petMovement.onPetFollowingChanged += OnPetFollowingChanged;
    }
  }
  protected override void OnDestroy() {
    base.OnDestroy();
    if (petNameTag) {
      // The name tag came from Addressables.InstantiateAsync, so it is released through
      // Addressables.
      Addressables.ReleaseInstance(petNameTag.gameObject);
    }
  }
  protected virtual void OnEnable() {
    SaveGameManager.onApplySettings += OnApplySettings;
    // Applies the current settings immediately, as well as on later changes.
    OnApplySettings();
  }
  protected virtual void OnDisable() {
    SaveGameManager.onApplySettings -= OnApplySettings;
  }
  protected override void RegisterRPCs(HawkNetworkObject networkObject){
    base.RegisterRPCs(networkObject);
    RPC_CLIENT_SET_PET_NAME = networkObject.RegisterRPC(ClientSetPetName);
  }
  public virtual void Setup(PlayerController petOwner){
    this.petOwner = petOwner;
    onPetOwnerChanged?.Invoke(petOwner);
    if (petMovement) {
      // Refreshes the minimap icon for the new owner based on whether the pet is following.
      OnPetFollowingChanged(petMovement.IsPetFollowing());
    }
  }
  private void OnApplySettings() {
    if (SaveGameManager.Instance) {
      SaveOptionsData saveOptionsData = SaveGameManager.Instance.GetOptionsData();
      if (saveOptionsData != null) {
        SetPetNameVisible(saveOptionsData.bShowPetNames);
      }
    }
  }
  private void OnPetFollowingChanged(bool bPetFollowing) {
    if (!bPetFollowing) {
      // Only the network owner creates the icon. It starts hidden from everyone and is then shown
      // only to the pet owner.
      if (networkObject != null && networkObject.IsOwner()) {
        if (!minimapIcon) {
          minimapIcon = gameObject.AddComponent<MinimapIcon>();
          // mapInfo is kept so that later renames update the icon title.
          mapInfo = new MinimapIconMapInfo(GetPetName(), "");
          minimapIcon.SetOverrideInfoData(mapInfo);
          minimapIcon.HideAll();
        }
        if (minimapIcon && petOwner) {
          minimapIcon.SetIcon(minimapIconSprite, MinimapCategory.Gameplay);
          minimapIcon.SetClampToMinimap(true);
          minimapIcon.Show(petOwner);
        }
      }
    } else if (minimapIcon) {
      // Following again removes the icon. It is rebuilt the next time the pet stops following.
      GameObject.Destroy(minimapIcon);
      minimapIcon = null;
    }
  }
  private void ClientSetPetName(HawkNetReader reader, HawkRPCInfo info){
    // The server already applied the name locally in SetPetName, so it ignores the echo.
    if(networkObject.IsServer()){
      return;
    }
    string inPetName = reader.ReadString();
    SetPetName_Internal(inPetName);
  }
  public void SetPetData(PetData petData){
    SetColour(petData.petColor);
    SetPetName(petData.petName);
  }
  public void SetColour(Color color) {
    if (!propColour) {
      propColour = GetComponent<PropColour>();
    }
    if (propColour) {
      propColour.SetPrimaryColour(color, true);
    }
  }
  public Color GetColour() {
    if (!propColour) {
      propColour = GetComponent<PropColour>();
    }
    return propColour.GetPrimaryColor();
  }
  public PlayerController GetPetOwner(){
    return petOwner;
  }
  public PetMovement GetPetMovement(){
    return petMovement;
  }
  public string GetPetDefaultName() {
    return petDefaultName;
  }
  public string GetPetName() {
    return petName;
  }
  public void SetPetName(string petName) {
    // The server sends the name to other clients. Every caller applies it locally.
    if (networkObject != null && networkObject.IsServer()) {
      networkObject.SendRPC(RPC_CLIENT_SET_PET_NAME, true, RPCRecievers.Server | RPCRecievers.NotOwner, new object[] {petName});
    }
    SetPetName_Internal(petName);
  }
  public void SetPetNameVisible(bool bPetNameVisible){
    // The flag is stored so a name tag created later starts with the same visibility.
    this.bPetNameVisible = bPetNameVisible;
    SetPetNameVisible_Internal(bPetNameVisible);
  }
  private void SetPetNameVisible_Internal(bool bPetNameVisible){
    if (petNameTag) {
      petNameTag.SetVisibleAll(bPetNameVisible);
    }
  }
  public bool IsPetNameVisible() {
    return bPetNameVisible;
  }
  private void SetPetName_Internal(string petName) {
    this.petName = petName;
    if (mapInfo != null) {
      mapInfo.SetTitle(petName);
    }
    if (!petNameTag) {
      // A load is already in flight. The callback reads this.petName, so the latest name is still
      // shown.
      if (bPetNameCreation) {
        return;
      }
      Renderer[] renderers = GetComponentsInChildren<Renderer>();
      bPetNameCreation = true;
      Addressables.InstantiateAsync("Game/Prefabs/Pet/Utils/Pet_NameTag.prefab", transform, true).Completed += delegate(AsyncOperationHandle<GameObject> x) {
        if (x.Status == AsyncOperationStatus.Succeeded) {
          // If the pet was destroyed while the load was running, the tag is released instead of
          // attached.
          if (!this || renderers == null || !gameObject) {
            Addressables.ReleaseInstance(x.Result);
            return;
          }
          bPetNameCreation = false;
          petNameTag = x.Result.GetComponent<CharacterNameTag>();
          if (petNameTag) {
            Vector3 positionBackup = transform.position;
            // The pet and its height anchor are moved to the origin so the renderer bounds come
            // out in pet-local terms, then restored.
            transform.position = Vector3.zero;

            Transform petHeightAnchor = null;
            if(petMovement){
              petHeightAnchor = petMovement.GetHeightAnchor();
            }
            Vector3 petHeightAnchorPositionBackup = Vector3.zero;
            if (petHeightAnchor) {
              petHeightAnchorPositionBackup = petHeightAnchor.transform.localPosition;
              petHeightAnchor.transform.localPosition = Vector3.zero;
            }
            // A default Bounds starts at the origin with zero size, so the measured box always
            // includes the pet's pivot.
            Bounds bounds = new Bounds();
            foreach (Renderer renderer in renderers) {
              bounds.Encapsulate(renderer.bounds);
            }

            transform.position = positionBackup;
            if (petHeightAnchor) {
              petHeightAnchor.transform.localPosition = petHeightAnchorPositionBackup;
            }
            if(petHeightAnchor) {
              petNameTag.transform.parent = petHeightAnchor;
            }
            if (petNameOverrideAnchor) {
              petNameTag.gameObject.transform.parent = petNameOverrideAnchor.transform;
              petNameTag.gameObject.transform.localPosition = Vector3.zero;
            } else {
              // Example: bounds center (0, 0.5, 0) with extents.y 0.5 gives a local height of 0.5
              // + 0.5 + 0.5 = 1.5.
              petNameTag.gameObject.transform.localPosition = bounds.center + Vector3.up * (bounds.extents.y + NameOffset);
            }
            petNameTag.gameObject.transform.localScale = Vector3.one;
            petNameTag.gameObject.SetActive(bPetNameVisible);
            petNameTag.SetText(this.petName);
          }
        }
      };
      return;
    }
    petNameTag.SetText(petName);
  }
  public bool IsUnlocked(PlayerController playerController){
    PetLocked petLocked = GetComponent<PetLocked>();
    // Only pets with a PetLocked component that has a hint sprite are checked. All others count as
    // unlocked.
    if (petLocked && petLocked.GetLockedHintSprite() && playerController) {
      PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
      if (playerControllerPet) {
        return playerControllerPet.IsPetUnlocked(this);
      }
    }
    return true;
  }
  public Guid GetGuid() {
    if (!guidComponent) {
      guidComponent = GetComponent<GUIDComponent>();
    }
    if (guidComponent) {
      return guidComponent.GetGUID();
    }
    // Returns Guid.Empty when no GUIDComponent is found.
    return Guid.Empty;
  }
  public PetRenderer GetPetRenderer() {
    return petRenderer;
  }
}
