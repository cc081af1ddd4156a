/*
 * Drives a networked quiz TV. The server decides the power state, the question, the answer
 * highlights, the screen page, the countdown and the music stage; it applies each change locally
 * and broadcasts it by RPC so that clients run the same internal setter. Most client handlers
 * return early on the server, because the server has already made the change. The countdown runs
 * as a coroutine on every peer from one shared network timestep, tinting a private copy of the
 * screen material along a gradient. Player answers arrive through OnPlayerSubmittedAnswer, which
 * shows each voter's portrait under the chosen answer until ResetVotes releases them.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using HawkNetworking;

public class QuizMasterTV : HawkNetworkBehaviour
{
    static int PixelTint_ID = Shader.PropertyToID("_PixelTint");

    [Header("Sounds")]
    [SerializeField]
    SoundRoom soundRoom = SoundRoom.TV_Studio;
    [SerializeField]
    [FMODUnity.EventRef]
    string correctSound = "event:/Objects/Quiz/Objects_Quiz_CorrectAnswer";
    [SerializeField]
    [FMODUnity.EventRef]
    string wrongSound = "event:/Objects/Quiz/Objects_Quiz_WrongAnswer";
    [SerializeField]
    [FMODUnity.EventRef]
    string tieSound = "event:/Objects/Quiz/Objects_Quiz_TieAnswer";
    [SerializeField]
    [FMODUnity.EventRef]
    string answerLockedSound = "event:/Objects/Quiz/Objects_Quiz_AnswerLocked";
    [SerializeField]
    [FMODUnity.EventRef]
    string playerSelectedAnswerSound = "event:/Objects/Quiz/Objects_Quiz_SelectAnswer";
    [SerializeField]
    [FMODUnity.EventRef]
    string timeTickSound = "event:/Objects/Quiz/Objects_Quiz_TimeTick";

    [Header("Music")]
    [SerializeField]
    [FMODUnity.EventRef]
    string tvMusicSound = "event:/Music/Music_Special_TVQuizJob";

    /// <summary>
    /// The countdown lasts TimerSeconds. From the whole second TimerSecondPlaySound onward, one
    /// tick plays per new second, so there are at most four ticks, at 17, 18, 19 and 20.
    /// </summary>
    const float TimerSeconds = 20.0f;
    const float TimerSecondPlaySound = 17.0f;

    [Header("Settings")]
    [SerializeField]
    MeshRenderer tvScreenRenderer = default;
    [SerializeField]
    Canvas uiCanvas = default;
    [SerializeField]
    TextMeshProUGUI questionNumText = default;
    [SerializeField]
    TextMeshProUGUI questionText = default;
    [SerializeField]
    QuizMasterQuestionVote anwserAVote = default;
    [SerializeField]
    QuizMasterQuestionVote anwserBVote = default;
    [SerializeField]
    QuizMasterQuestionVote anwserCVote = default;
    [SerializeField]
    QuizMasterQuestionVote anwserDVote = default;
    [SerializeField]
    Animator tvQuizAnimator = default;
    [SerializeField]
    Gradient tvScreenTimerGradient = default;

    int questionNum = 0;
    /// <summary>
    /// -1 means no question has been chosen yet; SetQuestionsData checks this before redrawing.
    /// </summary>
    int questionIndex = -1;
    QuizMasterQuestionsData questionsData = null;

    /// <summary>
    /// instancedMaterial is this TV's own copy, which the timer tints. sharedMaterial keeps the
    /// renderer's original so TurnOff can put it back without the shared asset ever being tinted.
    /// </summary>
    Material instancedMaterial = null;
    Material sharedMaterial = null;
    Coroutine timerCoroutine = null;

    /// <summary>
    /// bTimerActive keeps the timer coroutine looping. bRanOutOfTime is set only when the coroutine
    /// reaches the full duration, not when the timer is stopped.
    /// </summary>
    bool bTimerActive = false;
    bool bRanOutOfTime = false;

    byte RPC_CLIENT_SET_ON;
    byte RPC_CLIENT_SET_QUESTION;
    byte RPC_CLIENT_SET_BUTTON_MATERIAL;
    byte RPC_CLIENT_SET_CURRENT_PAGE;
    byte RPC_CLIENT_SET_TIMER_ACTIVE;
    byte RPC_CLIENT_SET_TV_MUSIC_STATE;

    /// <summary>
    /// Characters whose portrait camera this TV has shown, so that ResetVotes hides exactly those
    /// and each character is shown only once per round.
    /// </summary>
    List<PlayerCharacter> hookedCameras = new List<PlayerCharacter>();

    FMOD.Studio.EventInstance tvMusicSoundInstance;
    /// <summary>
    /// The last requested music stage. It is kept even while no music instance exists, so that
    /// TurnOn can apply it before playback starts.
    /// </summary>
    TVMusicState tvMusicCurrentState = TVMusicState.Idle;

    public enum QuizTVPage
    {
        Logo,
        Questions
    }

    public enum TVMusicState
    {
        Idle,
        Suspense,
        IncorrectAnswer,
        CorrectAnswer,
        TiedAnswer,
        Winner,
        End
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
        RPC_CLIENT_SET_QUESTION = networkObject.RegisterRPC(ClientSetQuestion);
        RPC_CLIENT_SET_BUTTON_MATERIAL = networkObject.RegisterRPC(ClientSetButtonMaterial);
        RPC_CLIENT_SET_CURRENT_PAGE = networkObject.RegisterRPC(ClientSetCurrentPage);
        RPC_CLIENT_SET_TIMER_ACTIVE = networkObject.RegisterRPC(ClientSetTimerActive);
        RPC_CLIENT_SET_TV_MUSIC_STATE = networkObject.RegisterRPC(ClientSetTVMusicState);
    }

    /// <summary>
    /// Copies the renderer's current shared material and sets the copy's tint to the gradient's
    /// value at 0, the colour of an unstarted timer.
    /// </summary>
    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (tvScreenRenderer)
        {
            sharedMaterial = tvScreenRenderer.sharedMaterial;
            instancedMaterial = new Material(sharedMaterial);
        }

        if (instancedMaterial && tvScreenTimerGradient != null)
        {
            instancedMaterial.SetColor(PixelTint_ID, tvScreenTimerGradient.Evaluate(0.0f));
        }
    }

    /// <summary>
    /// Cuts the music with no fade-out, then runs the shared TurnOff cleanup, which also hides
    /// voter portraits and restores the original screen material.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (tvMusicSoundInstance.isValid())
        {
            tvMusicSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);

            WobblySoundRoomManager.ReleaseInstance(soundRoom, tvMusicSoundInstance);
        }

        TurnOff();
    }

    /// <summary>
    /// Called on the server directly and on clients through ClientSetOn; only the server broadcasts
    /// the change.
    /// </summary>
    public void TurnOn()
    {
        ResetVotes();

        if (uiCanvas)
        {
            uiCanvas.gameObject.SetActive(true);
        }

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.ClientsAndServer, true);
        }

        // Swapping the renderer to the copy makes later tint changes appear on this TV only.
        if (tvScreenRenderer)
        {
            tvScreenRenderer.sharedMaterial = instancedMaterial;
        }

        if (tvQuizAnimator)
        {
            tvQuizAnimator.Play("Intro");
        }

        // Music is created only when no instance is live. The stored stage is applied before
        // start, so playback begins with the stage last requested, even one set while the TV was
        // off.
        if (!tvMusicSoundInstance.isValid())
        {
            tvMusicSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, tvMusicSound, 1.0f);

            tvMusicSoundInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(transform.position));

            SetTVMusicState_Internal(tvMusicCurrentState);

            tvMusicSoundInstance.start();
        }
    }

    public void TurnOff()
    {
        ResetVotes();

        if (uiCanvas)
        {
            uiCanvas.gameObject.SetActive(false);
        }

        // The off message goes only to the other peers, and ClearBuffered is then called on the
        // same RPC id that the on message used.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_ON, RPCRecievers.Others, false);
            networkObject.ClearBuffered(RPC_CLIENT_SET_ON);
        }

        if (tvScreenRenderer)
        {
            tvScreenRenderer.sharedMaterial = sharedMaterial;
        }

        if (tvMusicSoundInstance.isValid())
        {
            tvMusicSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);

            WobblySoundRoomManager.ReleaseInstance(soundRoom, tvMusicSoundInstance);
            // Clearing the handle makes isValid return false, so the next TurnOn creates a fresh
            // instance.
            tvMusicSoundInstance.clearHandle();
        }

        if (tvScreenTimerGradient != null && instancedMaterial)
        {
            instancedMaterial.SetColor(PixelTint_ID, tvScreenTimerGradient.Evaluate(0.0f));
        }

        // StopTimer does nothing on clients; they stop through the timer RPC that the server sends
        // from it.
        StopTimer();
    }

    /// <summary>
    /// Does not apply the change locally. It is sent to All, so the server also reaches
    /// ClientSetButtonMaterial, which has no server check, and plays the matching sound there.
    /// </summary>
    public void ServerSetMaterialType(JobAnswerButtonType buttonType, QuizMasterQuestionVote.QuestionVoteMaterialType materialType)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_BUTTON_MATERIAL, RPCRecievers.All, (byte)materialType, (short)buttonType);
        }
    }

    /// <summary>
    /// Applies the question locally on every peer. Clients arrive here from ClientSetQuestion, and
    /// the IsServer check keeps them from sending it again. Both numbers travel as bytes, so only
    /// the low 8 bits survive: 300 arrives as 44.
    /// </summary>
    public void SetQuestionIndex(int questionNum, int questionIndex)
    {
        SetQuestionIndex_Internal(questionNum, questionIndex);

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_QUESTION, true, RPCRecievers.ClientsAndServer, (byte)questionNum, (byte)questionIndex);
        }
    }

    /// <summary>
    /// Only the server starts the timer. It stamps the current network timestep and sends that same
    /// stamp, so every peer measures elapsed time from one shared start rather than from when its
    /// RPC arrived.
    /// </summary>
    public void StartTimer()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        ulong timeStep = HawkNetworkManager.DefaultInstance.GetTimestep();

        StartTimer_Internal(timeStep);

        networkObject.SendRPC(RPC_CLIENT_SET_TIMER_ACTIVE, true, RPCRecievers.ClientsAndServer, true, timeStep);
    }

    /// <summary>
    /// Restarting replaces any running coroutine and clears bRanOutOfTime, so HasRanOutOfTime
    /// describes only the current countdown.
    /// </summary>
    void StartTimer_Internal(ulong timeStep)
    {
        bRanOutOfTime = false;

        if (timerCoroutine != null)
        {
            StopCoroutine(timerCoroutine);
        }

        bTimerActive = true;

        timerCoroutine = StartCoroutine(TimerEnumerator(timeStep));
    }

    public void StopTimer()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        StopTimer_Internal();

        networkObject.SendRPC(RPC_CLIENT_SET_TIMER_ACTIVE, RPCRecievers.Others, false);
        networkObject.ClearBuffered(RPC_CLIENT_SET_TIMER_ACTIVE);
    }

    /// <summary>
    /// Only lowers the flag. The coroutine sees it on its next pass and leaves the loop with bQuit
    /// still false, so the timer is not marked as run out.
    /// </summary>
    void StopTimer_Internal()
    {
        bTimerActive = false;
    }

    /// <summary>
    /// Each pass waits one frame, then turns the timestep difference into seconds by dividing by
    /// 1000 and clamping to 0..20. For example, start 5000 and now 15000 give 10 s and a normal of
    /// 0.5, which is tinted with the gradient's midpoint. At 20 s the normal reaches 1, bQuit is
    /// set, and the loop ends after that frame's tint.
    /// </summary>
    IEnumerator TimerEnumerator(ulong timeStep)
    {
        if (tvScreenTimerGradient != null && instancedMaterial)
        {
            instancedMaterial.SetColor(PixelTint_ID, tvScreenTimerGradient.Evaluate(0.0f));
        }

        bool bQuit = false;

        int lastSoundNum = -1;

        while (bTimerActive && !bQuit)
        {
            yield return null;

            // Casting to long before subtracting makes a "now" earlier than the start come out
            // negative, which clamps to 0 instead of wrapping around as an unsigned difference.
            float elapsedSeconds = Mathf.Clamp(((long)HawkNetworkManager.DefaultInstance.GetTimestep() - (long)timeStep) / 1000.0f, 0.0f, TimerSeconds);

            float elapsedNormal = elapsedSeconds / TimerSeconds;
            elapsedNormal = Mathf.Clamp01(elapsedNormal);

            if (elapsedNormal >= 1.0f)
            {
                bQuit = true;
            }

            int intElapsedSeconds = (int)elapsedSeconds;
            // lastSoundNum limits the tick to once per whole second even though this runs every
            // frame. A frame that jumps past a whole second skips that second's tick.
            if (intElapsedSeconds >= TimerSecondPlaySound && intElapsedSeconds != lastSoundNum)
            {
                lastSoundNum = intElapsedSeconds;
                WobblySoundRoomManager.PlayOneShot(soundRoom, timeTickSound, transform.position);
            }

            if (tvScreenTimerGradient != null && instancedMaterial)
            {
                instancedMaterial.SetColor(PixelTint_ID, tvScreenTimerGradient.Evaluate(elapsedNormal));
            }
        }

        if (bQuit)
        {
            bRanOutOfTime = true;
        }
    }

    /// <summary>
    /// Plays the selection sound, then puts the player's portrait under the chosen answer. The
    /// portrait camera is shown once until the next ResetVotes, but every call takes a vote slot,
    /// so a second submission adds a second portrait.
    /// </summary>
    public void OnPlayerSubmittedAnswer(PlayerController playerController, JobAnswerButtonType buttonType)
    {
        if (!playerController)
        {
            return;
        }

        WobblySoundRoomManager.PlayOneShot(soundRoom, playerSelectedAnswerSound, base.transform.position);

        PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
        if (playerCharacter)
        {
            PlayerRenderTextureCamera playerRenderTexture = playerCharacter.GetPlayerRenderTextureCamera();
            if (playerRenderTexture)
            {
                if (!hookedCameras.Contains(playerCharacter))
                {
                    playerRenderTexture.Show(this);
                    hookedCameras.Add(playerCharacter);
                }

                {
                    QuizMasterQuestionVote vote = null;
                    switch (buttonType)
                    {
                        case JobAnswerButtonType.A:
                            vote = anwserAVote;
                            break;
                        case JobAnswerButtonType.B:
                            vote = anwserBVote;
                            break;
                        case JobAnswerButtonType.C:
                            vote = anwserCVote;
                            break;
                        case JobAnswerButtonType.D:
                            vote = anwserDVote;
                            break;
                    }

                    if (vote)
                    {
                        vote.AppendVote(playerRenderTexture.GetRenderTexture());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs on turning on or off and on every new question. It hides each hooked portrait camera
    /// with this TV as the argument, forgets them all, and empties every answer's slots. Entries
    /// destroyed since they were hooked fail the null test and are skipped.
    /// </summary>
    public void ResetVotes()
    {
        for (int i = 0; i < hookedCameras.Count; ++i)
        {
            PlayerCharacter playerCharacter = hookedCameras[i];
            if  (playerCharacter)
            {
                PlayerRenderTextureCamera playerRenderTexture = playerCharacter.GetPlayerRenderTextureCamera();
                if (playerRenderTexture)
                {
                    playerRenderTexture.Hide(this);
                }
            }
        }
        hookedCameras.Clear();

        if (anwserAVote)
        {
            anwserAVote.ClearVotes();
        }

        if (anwserBVote)
        {
            anwserBVote.ClearVotes();
        }

        if (anwserCVote)
        {
            anwserCVote.ClearVotes();
        }

        if (anwserDVote)
        {
            anwserDVote.ClearVotes();
        }
    }

    void ClientSetCurrentPage(HawkNetReader reader, HawkRPCInfo info)
    {
        QuizTVPage tvPage = (QuizTVPage)reader.ReadByte();

        SetCurrentPage_Internal(tvPage);
    }

    /// <summary>
    /// Ignored on the server, which already ran TurnOn or TurnOff before sending. Clients run the
    /// same method, and its server-only send then does nothing.
    /// </summary>
    void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        if (reader.ReadBoolean())
        {
            TurnOn();
        }
        else
        {
            TurnOff();
        }
    }

    /// <summary>
    /// Reads two bytes in the order SetQuestionIndex writes them: the question number, then the
    /// question index.
    /// </summary>
    void ClientSetQuestion(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetQuestionIndex(reader.ReadByte(), reader.ReadByte());
    }

    /// <summary>
    /// Reads the material type byte before the short button type, the same order
    /// ServerSetMaterialType writes them. Recolours the matching answer and plays that type's
    /// sound; Normal has no sound.
    /// </summary>
    void ClientSetButtonMaterial(HawkNetReader reader, HawkRPCInfo info)
    {
        QuizMasterQuestionVote.QuestionVoteMaterialType materialType = (QuizMasterQuestionVote.QuestionVoteMaterialType)reader.ReadByte();
        JobAnswerButtonType buttonType = (JobAnswerButtonType)reader.ReadInt16();

        QuizMasterQuestionVote vote = null;
        switch (buttonType)
        {
            case JobAnswerButtonType.A:
                vote = anwserAVote;
                break;
            case JobAnswerButtonType.B:
                vote = anwserBVote;
                break;
            case JobAnswerButtonType.C:
                vote = anwserCVote;
                break;
            case JobAnswerButtonType.D:
                vote = anwserDVote;
                break;
        }

        if (vote)
        {
            vote.SetVoteMaterialType(materialType);
        }

        switch (materialType)
        {
            case QuizMasterQuestionVote.QuestionVoteMaterialType.Correct:
                WobblySoundRoomManager.PlayOneShot(soundRoom, correctSound, base.transform.position);
                break;
            case QuizMasterQuestionVote.QuestionVoteMaterialType.Picked:
                WobblySoundRoomManager.PlayOneShot(soundRoom, answerLockedSound, base.transform.position);
                break;
            case QuizMasterQuestionVote.QuestionVoteMaterialType.Wrong:
                WobblySoundRoomManager.PlayOneShot(soundRoom, wrongSound, base.transform.position);
                break;
            case QuizMasterQuestionVote.QuestionVoteMaterialType.Tie:
                WobblySoundRoomManager.PlayOneShot(soundRoom, tieSound, base.transform.position);
                break;
        }
    }

    /// <summary>
    /// A true flag is followed by the shared start timestep. A false flag carries nothing more and
    /// only lowers the timer flag.
    /// </summary>
    void ClientSetTimerActive(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        if (reader.ReadBoolean())
        {
            ulong timeStep = reader.ReadUInt64();

            StartTimer_Internal(timeStep);
        }
        else
        {
            StopTimer_Internal();
        }
    }

    void ClientSetTVMusicState(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetTVMusicState_Internal((TVMusicState)reader.ReadByte());
    }

    /// <summary>
    /// True only after a countdown has run its full length and no restart has come since.
    /// </summary>
    public bool HasRanOutOfTime()
    {
        return bRanOutOfTime;
    }

    public void SetTVMusicState(TVMusicState musicState)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        SetTVMusicState_Internal(musicState);

        networkObject.SendRPC(RPC_CLIENT_SET_TV_MUSIC_STATE, true, RPCRecievers.ClientsAndServer, (byte)musicState);
    }

    /// <summary>
    /// The FMOD parameter takes the enum's integer value; for example, Winner gives 5. Without a
    /// live instance, only the stored stage changes.
    /// </summary>
    void SetTVMusicState_Internal(TVMusicState musicState)
    {
        tvMusicCurrentState = musicState;
        if (tvMusicSoundInstance.isValid())
        {
            tvMusicSoundInstance.setParameterByName("Music_Quiz", (float)musicState);
        }
    }

    public void SetCurrentPage(QuizTVPage tvPage)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_CURRENT_PAGE, true, RPCRecievers.ClientsAndServer, (byte)tvPage);
        }

        SetCurrentPage_Internal(tvPage);
    }

    void SetCurrentPage_Internal(QuizTVPage tvPage)
    {
        if (!tvQuizAnimator)
        {
            return;
        }

        switch (tvPage)
        {
            case QuizTVPage.Logo:
                tvQuizAnimator.SetTrigger("tLogo");
                break;
            case QuizTVPage.Questions:
                tvQuizAnimator.SetTrigger("tQuestions");
                break;
        }
    }

    /// <summary>
    /// Stores the number and index before any check, so a question set before its data arrives is
    /// drawn later by SetQuestionsData. If the data, the question array or the question is null, or
    /// the index is past the end of the array, the texts stay unchanged, but the votes are still
    /// cleared. The four answers read entries 0 to 3 of answerSelections.
    /// </summary>
    void SetQuestionIndex_Internal(int questionNum, int questionIndex)
    {
        this.questionNum = questionNum;
        this.questionIndex = questionIndex;

        ResetVotes();

        if (questionsData == null)
        {
            return;
        }

        QuizMasterQuestion[] questions = questionsData.GetQuestions();
        if (questions == null)
        {
            return;
        }

        if (questions.Length <= questionIndex)
        {
            return;
        }

        QuizMasterQuestion question = questions[questionIndex];
        if (question == null)
        {
            return;
        }

        if (questionNumText)
        {
            // Shows the number, not the index; for example, questionNum 3 gives "Question 3".
            questionNumText.text = "Question " + questionNum;
        }

        if (questionText)
        {
            questionText.text = question.question;
        }

        if (anwserAVote)
        {
            anwserAVote.SetQuestion(question.answerSelections[0]);
        }

        if (anwserBVote)
        {
            anwserBVote.SetQuestion(question.answerSelections[1]);
        }

        if (anwserCVote)
        {
            anwserCVote.SetQuestion(question.answerSelections[2]);
        }

        if (anwserDVote)
        {
            anwserDVote.SetQuestion(question.answerSelections[3]);
        }
    }

    /// <summary>
    /// Redraws the stored question once data arrives. While questionIndex is still -1, nothing is
    /// drawn.
    /// </summary>
    public void SetQuestionsData(QuizMasterQuestionsData questionsData)
    {
        this.questionsData = questionsData;

        if (questionIndex >= 0)
        {
            SetQuestionIndex_Internal(questionNum, questionIndex);
        }
    }
}
