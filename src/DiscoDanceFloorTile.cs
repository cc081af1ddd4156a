/*
 * Runs one tile's countdown and timing judgement against the network timestep, read as
 * milliseconds. The server's ServerSetLit reaches every peer, itself included, through
 * ClientSetLit. That handler starts a coroutine that brightens the tile in four steps and reports
 * a miss once the lit time plus the miss window has passed. A collider entering while the tile is
 * lit is graded TooEarly, Good or Perfect. Either outcome has the server unlight the tile and send
 * effect RPCs, and it raises the matching event locally for the grid.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public class DiscoDanceFloorTile : HawkNetworkSubBehaviour
{
    #region RPCS
    private byte RPC_CLIENT_SET_LIT = 0;
    private byte RPC_CLIENT_PRESSED_STATE;
    private byte RPC_CLIENT_WRONG = 0;
    #endregion

    /// <summary>
    /// Used both as a fraction of prepareTimeSeconds for the ignore and too-early limits and as
    /// plain seconds for the perfect window and the step length.
    /// </summary>
    private const float PerfectPercentageGive = 0.2f;

    public System.Action<DiscoDanceFloorTile, DiscoDanceFloorPressedState> onTilePressed;
    public System.Action<DiscoDanceFloorTile> onTileMissed;

    private float missedTimeSeconds = 1.0f;
    private float prepareTimeSeconds = 1.0f;

    static int ShaderPropertyID_LitValue = Shader.PropertyToID("_LitValue");

    [SerializeField] private Renderer renderer;

    [SerializeField, FMODUnity.EventRef] private string correctSoundEvent;
    [SerializeField, FMODUnity.EventRef] private string wrongSoundEvent;

    [SerializeField] private SoundRoomData soundRoom;

    [SerializeField] private BaseParticle earlyParticlePrefab;
    [SerializeField] private BaseParticle missParticlePrefab;
    [SerializeField] private BaseParticle goodParticlePrefab;
    [SerializeField] private BaseParticle perfectParticlePrefab;

    MaterialPropertyBlock propertyBlock;

    private Coroutine litCoroutine;
    /// <summary>
    /// Lit time of the current cycle in milliseconds; OnTriggerEnter reads it while litCoroutine is
    /// set.
    /// </summary>
    private ulong litTimestep;

    #region HawkNetworkBehaviour overrides
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_LIT = networkObject.RegisterRPC(ClientSetLit);
        RPC_CLIENT_PRESSED_STATE = networkObject.RegisterRPC(ClientPressedState);
        RPC_CLIENT_WRONG = networkObject.RegisterRPC(ClientWrong);
    }
    #endregion

    /// <summary>
    /// The steps count from startTimestep, not from the lit time. Three steps of (prepare - 0.2) /
    /// 3 seconds raise the lit value from 0.25 to 0.5, 0.75 and 1.0; with prepare 1.0 each step
    /// lasts about 0.267 s. The coroutine then waits until the lit time plus missedTimeSeconds has
    /// passed.
    /// </summary>
    private IEnumerator LitEnumerator(ulong litTimestep, ulong startTimestep)
    {
        float startTime = startTimestep / 1000.0f;
        float prepareSegmentTime = (prepareTimeSeconds - PerfectPercentageGive) / 3;
        float targetTime = 0.0f;

        SetLitValue(0.25f);
        for (int i = 0; i < 3; ++i)
        {
            targetTime += prepareSegmentTime;

            float frac = 0.0f;
            while (frac <= 1.0f)
            {
                yield return null;
                frac = (HawkNetworkManager.DefaultInstance.GetTimestep() / 1000.0f - startTime) / prepareSegmentTime;
            }
            SetLitValue((i + 2) * 0.25f);
            startTime += prepareSegmentTime;
        }

        float endLitTime = litTimestep / 1000.0f;

        float endMissTime = endLitTime + missedTimeSeconds;
        while (endMissTime - (HawkNetworkManager.DefaultInstance.GetTimestep() / 1000.0f) >= 0)
        {
            yield return null;
        }

        // Runs on every peer whose coroutine gets this far; only the server's unlight and sound
        // RPCs are sent, but each peer raises the event locally.
        TileMissed();
    }

    /// <summary>
    /// Deactivating the GameObject, as the grid does, stops this coroutine, so the handle is
    /// cleared to let the next lit call start afresh. The shader value is reset only if a property
    /// block exists, that is after the tile has been lit at least once.
    /// </summary>
    private void OnDisable()
    {
        litCoroutine = null;
        if (propertyBlock != null)
        {
            SetLitValue(0.0f);
        }
    }

    #region Set lit abd unlit

    /// <summary>
    /// A lit call during a running cycle is ignored, and the first lit time is kept.
    /// </summary>
    private void SetLit_Internal(ulong litTimestep, ulong startTimestep)
    {
        if (litCoroutine != null) return;

        this.litTimestep = litTimestep;
        litCoroutine = StartCoroutine(LitEnumerator(litTimestep, startTimestep));
    }

    private void SetUnlit_Internal()
    {
        if (litCoroutine != null)
        {
            StopCoroutine(litCoroutine);
            litCoroutine = null;
        }

        SetLitValue(0.0f);
    }

    private void SetLitValue(float prepareValue)
    {
        if (propertyBlock == null)
            propertyBlock = new MaterialPropertyBlock();

        renderer.GetPropertyBlock(propertyBlock, 0);
        propertyBlock.SetFloat(ShaderPropertyID_LitValue, prepareValue);
        renderer.SetPropertyBlock(propertyBlock);
    }

    #endregion

    private void TileMissed()
    {
        ServerSetLit(false);
        ServerPlayWrongSound();

        onTileMissed?.Invoke(this);
    }

    private void TilePressed(DiscoDanceFloorPressedState pressedState)
    {
        ServerSetLit(false);
        ServerOnPressedState(pressedState);

        onTilePressed?.Invoke(this, pressedState);
    }

    #region Server Code

    /// <summary>
    /// Server-only; the RPC goes to All, so the server starts its own coroutine through
    /// ClientSetLit as well. The lit form carries both timesteps and the unlit form carries only
    /// the flag, which matches what ClientSetLit reads.
    /// </summary>
    public void ServerSetLit(bool bLit, ulong litTimestep = 0, ulong startTimestep = 0)
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        if (bLit)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_LIT, RPCRecievers.All, bLit, litTimestep, startTimestep);
        }
        else
        {
            networkObject.SendRPC(RPC_CLIENT_SET_LIT, RPCRecievers.All, bLit);
        }
    }

    /// <summary>
    /// Any entering collider counts, but entries in the first 20% of the prepare time are ignored.
    /// Example with prepare 2.0 s and lit time 10.0 s: entries up to 8.4 s are ignored, 8.4 to 9.6
    /// s is TooEarly, 9.6 to 9.8 s is Good, 9.8 to 10.2 s is Perfect, and later entries are Good
    /// until the miss. With prepare 1.0 s, the Good span before the lit time disappears.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if (litCoroutine != null)
        {
            float elapsedTime = HawkNetworkManager.DefaultInstance.GetTimestep() / 1000.0f;
            float optimalEndTime = (litTimestep / 1000.0f);
            float optimalStartTime = (optimalEndTime - prepareTimeSeconds);
            if (elapsedTime > optimalStartTime + prepareTimeSeconds * PerfectPercentageGive)
            {
                float goodEndTime = (optimalEndTime - prepareTimeSeconds * PerfectPercentageGive);
                DiscoDanceFloorPressedState realPressedState;
                if (elapsedTime >= optimalStartTime && elapsedTime < goodEndTime)
                {
                    realPressedState = DiscoDanceFloorPressedState.TooEarly;
                }
                else
                {
                    float perfectEndTime = (optimalEndTime - PerfectPercentageGive);
                    float nextGoodOptimalStartTime = (optimalEndTime + PerfectPercentageGive);
                    if (elapsedTime >= perfectEndTime && elapsedTime <= nextGoodOptimalStartTime)
                    {
                        realPressedState = DiscoDanceFloorPressedState.Perfect;
                    }
                    else
                    {
                        realPressedState = DiscoDanceFloorPressedState.Good;
                    }
                }

                TilePressed(realPressedState);
            }
        }
    }

    private void ServerOnPressedState(DiscoDanceFloorPressedState pressedState)
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_PRESSED_STATE, RPCRecievers.All, (byte)pressedState);
    }

    private void ServerPlayWrongSound()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_WRONG, RPCRecievers.All);
    }
    #endregion

    #region Client Code
    /// <summary>
    /// Miss effect: the wrong sound and the miss particle, played on every peer.
    /// </summary>
    private void ClientWrong(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(wrongSoundEvent))
            WobblySoundRoomManager.PlayOneShot(soundRoom, wrongSoundEvent, transform.position);

        PlayParticlePrefab(missParticlePrefab);
    }

    /// <summary>
    /// The state arrives as a byte. TooEarly plays the wrong sound and every other state plays the
    /// correct one; a state without a case here gets no particle.
    /// </summary>
    private void ClientPressedState(HawkNetReader reader, HawkRPCInfo info)
    {
        DiscoDanceFloorPressedState realPressedState = (DiscoDanceFloorPressedState)reader.ReadByte();

        if (realPressedState == DiscoDanceFloorPressedState.TooEarly)
        {
            if (!string.IsNullOrEmpty(wrongSoundEvent))
                WobblySoundRoomManager.PlayOneShot(soundRoom, wrongSoundEvent, transform.position);
        }
        else
        {
            if (!string.IsNullOrEmpty(correctSoundEvent))
                WobblySoundRoomManager.PlayOneShot(soundRoom, correctSoundEvent, transform.position);
        }

        switch (realPressedState)
        {
            case DiscoDanceFloorPressedState.Good:
                PlayParticlePrefab(goodParticlePrefab);
                break;

            case DiscoDanceFloorPressedState.Perfect:
                PlayParticlePrefab(perfectParticlePrefab);
                break;

            case DiscoDanceFloorPressedState.TooEarly:
                PlayParticlePrefab(earlyParticlePrefab);
                break;
        }
    }

    private void PlayParticlePrefab(BaseParticle particle)
    {
        if (particle)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(particle, transform.position, transform.rotation, 1.0f, soundRoom.soundRoom);
        }
    }

    private void ClientSetLit(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost) return;

        bool bLit = reader.ReadBoolean();
        if (bLit)
        {
            ulong litTimestep = reader.ReadUInt64();
            ulong startTimestep = reader.ReadUInt64();

            SetLit_Internal(litTimestep, startTimestep);
        }
        else
        {
            SetUnlit_Internal();
        }
    }
    #endregion

    /// <summary>
    /// Both default to 1 s until this is called.
    /// </summary>
    public void Set(float missedTimeSeconds, float prepareTimeSeconds)
    {
        this.missedTimeSeconds = missedTimeSeconds;
        this.prepareTimeSeconds = prepareTimeSeconds;
    }
}
