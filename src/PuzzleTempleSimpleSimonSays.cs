/*
 * Runs a networked memory game from a server-side state machine in Update. Each level's symbol
 * sequence is lit through an RPC, then presses from the buttons are compared to it. A correct full
 * entry raises that level's floor piece and moves on. A wrong press or an eight-second pause sends
 * the fail RPC, lowers every raised piece and restarts from level 0. After the last level the
 * server marks completion, replays the final sequence and tells every peer to swap its shown
 * objects. Lights and sounds play on each peer through the RPC handlers.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PuzzleTempleSimpleSimonSays : HawkNetworkBehaviour
{
    private enum SimpleSequenceState
    {
        Reset,
        Lights,
        PlayerInput,
        Processing,
        LevelUp,
        Complete
    }

    private const float TimeBetweenLights = 1.5f;
    private const float LitTime = 1f;
    private const float ProcessPlayerInputTime = 8f;
    private const float Delay = 2.5f;

    [SerializeField]
    [EventRef]
    private string failSound = "event:/Objects/Temple/Objects_SimonSays_Fail";
    [SerializeField]
    [EventRef]
    private string successSound = "event:/Objects/Temple/Objects_SimonSays_Finish";
    [SerializeField]
    private SoundRoom soundRoom = SoundRoom.Temple_SimonSays;

    [SerializeField]
    private SimonSaysSequence[] sequences;
    /// <summary>
    /// Maps each symbol key to its light, so a lit-light RPC carrying only a char can find the
    /// light on any peer.
    /// </summary>
    private Dictionary<char, PuzzleTempleSymbolLight> keyLights = new Dictionary<char, PuzzleTempleSymbolLight>();

    private byte RPC_CLIENT_LIT_LIGHT;
    private byte RPC_CLIENT_FAIL;
    private byte RPC_CLIENT_COMPLETE;

    [SerializeField]
    private PuzzleTempleSymbolLight[] lights;
    [SerializeField]
    private PuzzleTempleSymbolButton[] buttons;
    [SerializeField]
    private Transform soundTransform;

    [SerializeField]
    private GameObject[] showOnUncomplete;
    [SerializeField]
    private GameObject[] showComplete;

    /// <summary>
    /// Keys pressed during the current input phase, in press order; only the server's Update reads
    /// it.
    /// </summary>
    private List<char> playerInput = new List<char>();
    /// <summary>
    /// Index of the level being played, which also equals the number of floor pieces currently
    /// raised.
    /// </summary>
    private int level = 0;
    /// <summary>
    /// Time of the last accepted press, or of the end of the light sequence; the input timeout is
    /// measured from it.
    /// </summary>
    private float time;
    private bool bComplete;
    private SimpleSequenceState sequenceState = SimpleSequenceState.Reset;
    private WaitForSeconds timeBetweenLights = new WaitForSeconds(TimeBetweenLights);
    private WaitForSeconds delay = new WaitForSeconds(Delay);
    private Coroutine coroutine;

    protected override void Awake()
    {
        base.Awake();

        if(lights != null)
        {
            foreach(PuzzleTempleSymbolLight symbolLight in lights)
            {
                try
                {
                    if (symbolLight)
                    {
                        // Dictionary.Add throws on a repeated key, so a second light with the same
                        // symbol is logged and left out, and the first one is kept.
                        keyLights.Add(symbolLight.GetSymbolKey(), symbolLight);
                    }
                }
                catch
                {
                    Debug.LogError("Possible duplicate symbol lights in " + gameObject.name);
                }
            }
        }

        if (buttons != null)
        {
            foreach (PuzzleTempleSymbolButton button in buttons)
            {
                if (button)
                {
                    // Presses arrive through the button's event, which fires from the button's
                    // press RPC on each peer.
                    button.onButtonPressed += new System.Action<PuzzleTempleSymbolButton>(OnSymbolButtonPressed);
                }
            }
        }

        if(showOnUncomplete != null)
        {
            foreach(GameObject toggledObject in showOnUncomplete)
            {
                if (toggledObject) toggledObject.SetActive(true);
            }
        }

        if (showComplete != null)
        {
            foreach (GameObject toggledObject in showComplete)
            {
                if (toggledObject) toggledObject.SetActive(false);
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_LIT_LIGHT = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientLitLight));
        RPC_CLIENT_FAIL = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientFail));
        RPC_CLIENT_COMPLETE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientComplete));
    }

    private void Update()
    {
        // Only the server drives the game; clients react only through the RPCs.
        if (networkObject == null || networkObject.IsServer() == false) return;
        if (sequences == null || sequences.Length == 0) return;

        if (bComplete) return;

        switch (sequenceState)
        {
            // The state starts as Reset, so the first server Update also sends the fail RPC, with
            // level 0 and no floor pieces to lower.
            case SimpleSequenceState.Reset:
                networkObject.SendRPC(RPC_CLIENT_FAIL, RPCRecievers.All);

                // Levels below level are exactly those whose floor pieces LevelUp raised, so this
                // lowers all of them.
                for (int i = 0; i < level; i++)
                {
                    SimonSaysSequence resetSequence = sequences[i];
                    if (resetSequence.floorBit)
                    {
                        resetSequence.floorBit.SetFloorRaised(false);
                    }
                }

                level = 0;
                sequenceState = SimpleSequenceState.Lights;

                break;
            case SimpleSequenceState.Lights:
                // Switching to Processing before starting the coroutine stops later Updates from
                // starting it again; the coroutine itself moves the state on to PlayerInput.
                sequenceState = SimpleSequenceState.Processing;

                playerInput.Clear();

                if (coroutine != null) StopCoroutine(coroutine);
                coroutine = StartCoroutine(LightsCoroutine());

                break;
            case SimpleSequenceState.PlayerInput:
                // Times out eight seconds after the last press, or after the sequence ended if
                // nothing was pressed. CheckPlayerInput runs afterwards, so a full correct entry
                // in the same frame replaces Reset with LevelUp.
                if (Time.time - time >= ProcessPlayerInputTime)
                {
                    sequenceState = SimpleSequenceState.Reset;
                }

                //do processing
                CheckPlayerInput();
                break;
            // Held while LightsCoroutine plays; Update does nothing until it ends.
            case SimpleSequenceState.Processing:
                break;
            case SimpleSequenceState.LevelUp:
                // Raises the floor piece of the level just solved before level moves on.
                SimonSaysSequence simonSequence = sequences[level];
                if (simonSequence.floorBit)
                {
                    simonSequence.floorBit.SetFloorRaised(true);
                }

                level++;
                if (level >= sequences.Length)
                {
                    sequenceState = SimpleSequenceState.Complete;
                }
                else
                {
                    sequenceState = SimpleSequenceState.Lights;
                }

                break;
            case SimpleSequenceState.Complete:
                // Setting bComplete makes the early return in Update stop this case from repeating
                // on the next frame.
                bComplete = true;
                StartCoroutine(PlaySuccessTune());
                networkObject.SendRPC(RPC_CLIENT_COMPLETE, true, RPCRecievers.All);

                break;
        }
    }

    private IEnumerator PlaySuccessTune()
    {
        yield return delay;

        // Replays the final level's sequence at a third of the normal gap between lights.
        SimonSaysSequence simonSequence = sequences[sequences.Length - 1];
        int sequenceIndex = 0;
        if(simonSequence.sequence != null && simonSequence.sequence.Length > 0)
        {
            while (sequenceIndex < simonSequence.sequence.Length)
            {
                char symbolKey = simonSequence.sequence[sequenceIndex];
                if (networkObject != null && networkObject.IsServer())
                {
                    networkObject.SendRPC(RPC_CLIENT_LIT_LIGHT, RPCRecievers.All, new object[] { symbolKey });
                }

                yield return new WaitForSeconds(TimeBetweenLights / 3f);

                sequenceIndex++;
            }
        }
    }

    private void CheckPlayerInput()
    {
        // Prefix check each frame: for sequence ABC, input AB waits, AC resets and ABC levels up.
        // Presses beyond the sequence length are not compared.
        if (playerInput.Count == 0) return;
        if (sequences == null || level >= sequences.Length) return;

        SimonSaysSequence simonSequence = sequences[level];
        int count = simonSequence.sequence.Length > playerInput.Count ? playerInput.Count : simonSequence.sequence.Length;
        for (int i = 0; i < count; i++)
        {
            char expectedKey = simonSequence.sequence[i];
            char pressedKey = playerInput[i];

            if(expectedKey != pressedKey)
            {
                sequenceState = SimpleSequenceState.Reset;
                return;
            }
        }

        if (simonSequence.sequence.Length == playerInput.Count)
        {
            sequenceState = SimpleSequenceState.LevelUp;
        }
    }

    private IEnumerator LightsCoroutine()
    {
        // Ends without lighting anything or opening player input if every level is done.
        if (sequences.Length <= level) yield break;
        yield return delay;

        SimonSaysSequence simonSequence = sequences[level];
        int sequenceIndex = 0;
        if (simonSequence.sequence != null && simonSequence.sequence.Length > 0)
        {
            while (sequenceIndex < simonSequence.sequence.Length)
            {
                char symbolKey = simonSequence.sequence[sequenceIndex];
                if (networkObject != null && networkObject.IsServer())
                {
                    networkObject.SendRPC(RPC_CLIENT_LIT_LIGHT, RPCRecievers.All, new object[] { symbolKey });
                }

                yield return timeBetweenLights;

                sequenceIndex++;
            }
        }

        // The input window opens only after the last light's pause, with the timeout measured from
        // here.
        sequenceState = SimpleSequenceState.PlayerInput;
        time = Time.time;
    }

    private void OnSymbolButtonPressed(PuzzleTempleSymbolButton symbolButton)
    {
        // Presses outside the input phase are ignored, so stepping on buttons during the lights
        // has no effect; each accepted press restarts the timeout.
        if (sequenceState == SimpleSequenceState.PlayerInput)
        {
            time = Time.time;
            playerInput.Add(symbolButton.GetSymbolKey());
        }
    }

    private void ClientComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        if(showOnUncomplete != null)
        {
            foreach(GameObject toggledObject in showOnUncomplete)
            {
                if(toggledObject) toggledObject.SetActive(false);
            }
        }

        if (showComplete != null)
        {
            foreach (GameObject toggledObject in showComplete)
            {
                if (toggledObject) toggledObject.SetActive(true);
            }
        }

        if (soundTransform)
        {
            RuntimeManager.PlayOneShot(successSound, soundTransform.position);
        }
    }

    private void ClientLitLight(HawkNetReader reader, HawkRPCInfo info)
    {
        // The char written by the server in LightsCoroutine or PlaySuccessTune; keys with no light
        // are ignored.
        char symbolKey = reader.ReadChar();

        if(keyLights.TryGetValue(symbolKey, out PuzzleTempleSymbolLight light))
        {
            light.SetLit(LitTime, false);
        }
    }

    private void ClientFail(HawkNetReader reader, HawkRPCInfo info)
    {
        if (soundTransform)
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, failSound, soundTransform.position);
        }

        if (lights != null)
        {
            // Flashes every light in its fail look for one second, replacing any lit timer already
            // running on it.
            foreach (PuzzleTempleSymbolLight symbolLight in lights)
            {
                if (symbolLight)
                {
                    symbolLight.SetLit(LitTime, true);
                }
            }
        }
    }

    public bool IsCompleted()
    {
        // Read by the predicate; only the server's Update sets it, so it becomes true only on the
        // server.
        return bComplete;
    }
}
