/*
 * Marks an object as a target that a character's trial hat can activate, with the activation split
 * into a server request and a delayed callback. ServerSetAsInteractor checks the
 * isAllowedToActivate predicate. It then sends the character's network id so
 * ClientSetTrialHatInteractor can hand this interactor to that character's
 * ClothingAncientTrialHat, and after a delay raises onServerActivated. The static
 * GetClosestFacingInteractor picks the nearest allowed interactor inside a narrow cone in front of
 * a position that has a clear line of sight.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AncientTrialHatInteractor : HawkNetworkSubBehaviour
{
    // Properties
    byte RPC_CLIENT_SET_TRIAL_HAT_INTERACTOR;
    [SerializeField] Transform hatBeamTransform;
    /// <summary>
    /// Predicate read by IsAllowedToBeActivated; both activation and the facing search skip an
    /// interactor for which it returns false.
    /// </summary>
    public HawkFuncBool<AncientTrialHatInteractor> isAllowedToActivate = new HawkFuncBool<AncientTrialHatInteractor>();
    /// <summary>
    /// Raised only from the delayed coroutine started in ServerSetAsInteractor.
    /// </summary>
    public System.Action<AncientTrialHatInteractor> onServerActivated;

    // Methods
    public override void
    RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // CLIENT
        RPC_CLIENT_SET_TRIAL_HAT_INTERACTOR = networkObject.RegisterRPC(ClientSetTrialHatInteractor);
    }

    void
    OnServerActivated()
    {
        onServerActivated?.Invoke(this);
    }

    public void
    ServerSetAsInteractor(CharacterCustomize characterCustomize, float delayActivationSeconds)
    {
        // Activation proceeds only when the character's network object reports server; any other
        // call returns without effect.
        if (!characterCustomize || characterCustomize.networkObject == null
            || !characterCustomize.networkObject.IsServer())
            return;

        if (networkObject == null)
            return;

        if (!IsAllowedToBeActivated())
            return;
        
        // Addressed to RPCRecievers.Server, it carries the character's network id so the handler
        // can link that character's hat to this interactor.
        networkObject.SendRPC(RPC_CLIENT_SET_TRIAL_HAT_INTERACTOR, RPCRecievers.Server,
            characterCustomize.networkObject.GetNetworkID());
        // The local coroutine captures delayActivationSeconds and raises onServerActivated after
        // that many seconds. If this component is destroyed or its GameObject deactivated first,
        // Unity stops the coroutine and the event is never raised.
        StartCoroutine(Delay());
        
        System.Collections.IEnumerator
        Delay()
        {
            yield return new WaitForSeconds(delayActivationSeconds);
            // Call after a delay
            OnServerActivated();
        }
    }

    void
    ClientSetTrialHatInteractor(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;
        
        // The id is resolved back to a network behaviour, then through CharacterCustomize and its
        // hat to a ClothingAncientTrialHat; if any step finds nothing, the message is dropped.
        var behavior = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
        if (behavior)
        {
            var characterCustomize = behavior.GetComponent<CharacterCustomize>();
            if (characterCustomize)
            {
                var clothingPiece = characterCustomize.GetClothingHat();
                if (clothingPiece)
                {
                    var trialHat = clothingPiece.GetComponent<ClothingAncientTrialHat>();
                    if (trialHat)
                    {
                        trialHat.SetInteractor(this);
                    }
                }
            }
        }
    }

    public static AncientTrialHatInteractor
    GetClosestFacingInteractor(Vector3 position, Vector3 forward, float maxDistance = 200f)
    {
        var interactors = FindObjectsOfType<AncientTrialHatInteractor>();
        AncientTrialHatInteractor closestInteractor = null;
        var closestDistance = float.MaxValue;
        
        for (var i = 0; i < interactors.Length; i++)
        {
            var interactor = interactors[i];
            // Interactors without a beam target, or not allowed to activate, are skipped.
            if (!interactor.GetHatBeamTarget() || !interactor.IsAllowedToBeActivated())
                continue;

            var toInteractor = interactor.GetHatBeamTarget().position - position;
            var toInteractorDir = toInteractor.normalized;
            var dot = Vector3.Dot(forward, toInteractorDir);
            // With a unit-length forward, a dot above 0.90 keeps only targets within about 25.8
            // degrees of that direction.
            if (dot > 0.90f)
            {
                var distance = toInteractor.magnitude;
                // Because the test uses <=, a later interactor at the same distance replaces an
                // earlier one.
                if (distance <= closestDistance && distance <= maxDistance)
                {
                    // Check for hits
                    if (!Physics.Raycast(position, toInteractorDir, distance, int.MaxValue, QueryTriggerInteraction.Ignore))
                    {
                        closestDistance = distance;
                        closestInteractor = interactor;
                    }
                }
            }
        }

        return closestInteractor;
    }

    public Transform
    GetHatBeamTarget()
    {
        return hatBeamTransform;
    }

    public bool 
    IsAllowedToBeActivated()
    {
        return isAllowedToActivate.Invoke(this);
    }
}
