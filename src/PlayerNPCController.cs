using HawkNetworking;
using UnityEngine;

/// <summary>
/// A non-player character: a networked body whose animator plays an NPCAnimation. The server sets
/// the animation and sends it to everyone else (kept for late joiners); an animation set with
/// bNetworked off stays on this peer, as in local cutscenes.
/// </summary>
[DisallowMultipleComponent]
public class PlayerNPCController : HawkNetworkBehaviour
{
    private static readonly int Animator_Walking_ID = Animator.StringToHash("bWalking");
    private static readonly int Animator_Wave_ID = Animator.StringToHash("bWave");
    private static readonly int Animator_Drive_ID = Animator.StringToHash("bDrive");
    private static readonly int Animator_Sitdown_ID = Animator.StringToHash("bSitdown");
    private static readonly int Animator_Saddle_ID = Animator.StringToHash("bSaddle");

    private byte RPC_CLIENT_SET_ANIMATION;

    [SerializeField] private Animator animator;

    private CharacterCustomize characterCustomize;
    private NPCAnimation currentAnimation;

    protected override void Awake()
    {
        base.Awake();

        if (!animator)
        {
            animator = GetComponentInChildren<Animator>();
        }

        characterCustomize = GetComponent<CharacterCustomize>();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ANIMATION = networkObject.RegisterRPC(ClientSetAnimation);
    }

    /// <summary>
    /// An animation equal to the current one is skipped unless bForceSet. Only the server sends it
    /// on, and only with bNetworked.
    /// </summary>
    public void SetAnimation(NPCAnimation animation, bool bForceSet = false, bool bNetworked = true)
    {
        if (!bForceSet && animation.Equals(currentAnimation))
        {
            return;
        }

        SetAnimation_Internal(animation);

        if (bNetworked && networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_ANIMATION, true, RPCRecievers.Others,
                animation.bWalking, animation.bWave, animation.bDrive, animation.bSitdown, animation.bSaddle);
        }
    }

    private void SetAnimation_Internal(NPCAnimation animation)
    {
        currentAnimation = animation;

        if (animator)
        {
            animator.SetBool(Animator_Walking_ID, animation.bWalking);
            animator.SetBool(Animator_Wave_ID, animation.bWave);
            animator.SetBool(Animator_Drive_ID, animation.bDrive);
            animator.SetBool(Animator_Sitdown_ID, animation.bSitdown);
            animator.SetBool(Animator_Saddle_ID, animation.bSaddle);
        }
    }

    public CharacterCustomize GetCharacterCustomize()
    {
        return characterCustomize;
    }

    /// <summary>
    /// Read in the order SetAnimation writes the flags.
    /// </summary>
    private void ClientSetAnimation(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        NPCAnimation animation = new NPCAnimation
        {
            bWalking = reader.ReadBoolean(),
            bWave = reader.ReadBoolean(),
            bDrive = reader.ReadBoolean(),
            bSitdown = reader.ReadBoolean(),
            bSaddle = reader.ReadBoolean(),
        };

        SetAnimation_Internal(animation);
    }
}
