/*
 * Runs a networked group quiz job. The server seats each joining player, then a coroutine loop
 * shows questions on a TV object, waits for button votes, judges the most-voted answer, and plays
 * dialog lines and camera cuts between steps. Decisions made on the server reach clients through
 * five byte-valued RPCs (camera mode, dialog line, score, win, prize), so every peer replays the
 * same camera, dialog and desk state locally. The answer callback fills the answers list, the
 * question steps set lastQuestionIndex, questionNum and playedQuestions, and the judging methods
 * read all of these. The job fails on a timeout with no votes or on a wrong pick, and completes
 * otherwise.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Awake reads JobMissionAnswerButton with GetComponent and subscribes to its answer event, so the
/// attribute keeps that component on the same object.
/// </summary>
[RequireComponent (typeof(JobMissionAnswerButton))]
public class QuizMasterJobMission : JobMission
{
    /// <summary>
    /// These hold the ids that RegisterRPC returns in RegisterRPCs. Every SendRPC in this class
    /// uses them, so they only mean something after registration has run.
    /// </summary>
    private byte RPC_CLIENT_SET_CAMERA_MODE;
    private byte RPC_CLIENT_PLAY_DIALOG;
    private byte RPC_CLIENT_SET_SCORE;
    private byte RPC_CLIENT_WIN;
    private byte RPC_CLIENT_SET_PRIZE;

    [Header("Questions")]
    [SerializeField] private QuizMasterQuestionsData questionsData;

    [Header("Settings")]
    [SerializeField] private string quizSeatsGuidStr;
    [SerializeField] private string quizWinParticlesGuidStr;
    [SerializeField] private CameraFocus screenCameraFocus;
    [SerializeField] private CameraFocus presenterCameraFocus;
    [SerializeField] private CameraFocus playersCameraFocus;
    [SerializeField] private CameraFocus scoreCameraFocus;
    /// <summary>
    /// Used for the Audience mode, whose movement comes from the "tAudience" trigger on
    /// cameraAnimator rather than from a fixed focus.
    /// </summary>
    [SerializeField] private CameraFocus animatedCamera;
    [SerializeField] private CameraFocus prizeCamera;

    [SerializeField] private Animator cameraAnimator;
    [SerializeField] private string masterTVGuidStr;
    [SerializeField] private string deskScoreGuidStr;

    /// <summary>
    /// Caps the number of questions asked, and is also the question number that triggers the winner
    /// branch. With 8 questions in the data and a value of 5, the loop limit is 5 and question 5
    /// plays the winner dialog. With only 3 questions, the limit is 3, the winner branch never
    /// runs, and the loop ends normally and completes the job.
    /// </summary>
    [SerializeField] private int maxQuestions = 5;
    /// <summary>
    /// Paid as a MoneyBag reward to each player in ServerJobCompleted.
    /// </summary>
    [SerializeField] private int rewardMoney = 30;
    /// <summary>
    /// The server picks one entry at random in NetworkStart and sends its index to clients as a
    /// byte. Only that entry's worldInstance stays active, and its prefab and reward are given on
    /// completion.
    /// </summary>
    [SerializeField] private QuizMasterPrize[] prizes;
    /// <summary>
    /// Spun around world up in Update at PrizeRotationSpeed degrees per second.
    /// </summary>
    [SerializeField] private Transform prizeStandTransform;

    [Header("Dialog")]
    [SerializeField] private MissionDialogScriptableObject[] introDialog;
    [SerializeField] private MissionDialogScriptableObject[] correctDialog;
    [SerializeField] private MissionDialogScriptableObject[] wrongDialog;
    [SerializeField] private MissionDialogScriptableObject[] tieDialog;
    [SerializeField] private MissionDialogScriptableObject[] winnerDialog;
    [SerializeField] private MissionDialogScriptableObject[] outOfTimeDialog;

    /// <summary>
    /// Sent over the network as a byte and cast back on clients, so the numeric order of the values
    /// is shared by server and clients.
    /// </summary>
    private enum QuizCameraMode
    {
        Screen,
        Presenter,
        Players,
        Audience,
        Score,
        Prize,
    }

    private enum QuizDialog
    {
        /// <summary>
        /// None is sent to mean "hide the dialog". ClientPlayDialog returns on it before reading
        /// the other two bytes.
        /// </summary>
        None,
        Intro,
        Correct,
        Wrong,
        Tie,
        Winner,
        OutOfTime,
    }

    private enum QuizAnswerType
    {
        Correct,
        Wrong,
        Tie,
    }

    /// <summary>
    /// The seats, TV and desk GUIDs are parsed from the strings above in Awake.
    /// </summary>
    private Guid quizSeatsGuid;
    private Guid masterTVGuid;
    private Guid deskScoreGuid;
    private Coroutine quizLoopCoroutine;
    private JobMissionAnswerButton answerButton;
    /// <summary>
    /// quizSeats is filled in StartJob. avaliableSeats starts as a copy of it, and seats are popped
    /// off its end as players join.
    /// </summary>
    private List<ActionEnterExitInteract> quizSeats = new List<ActionEnterExitInteract>();
    private List<ActionEnterExitInteract> avaliableSeats = new List<ActionEnterExitInteract>();
    private QuizMasterTV masterTV;
    private QuizMasterDesk masterDesk;
    /// <summary>
    /// The question data index of the question now on screen. PlayNextQuestionAndWaitForResponse
    /// sets it, and the vote judging reads it.
    /// </summary>
    private int lastQuestionIndex;
    /// <summary>
    /// Mirrors what the desk shows. OnDeskScoreAssigned reapplies it, so a desk that appears later
    /// still catches up.
    /// </summary>
    private int score;
    private int prizeIndex;
    /// <summary>
    /// Counts questions asked, starting at 1. It is incremented before each question and sent to
    /// the TV with the question index.
    /// </summary>
    private int questionNum;
    /// <summary>
    /// Data indices already shown, so GetUnusedQuestionIndex does not repeat a question within one
    /// run.
    /// </summary>
    private List<int> playedQuestions = new List<int>();
    /// <summary>
    /// Votes for the current question in arrival order. SetQuestionIndex clears it, and entry 0
    /// breaks ties in GetQuizAnswerFromFirst.
    /// </summary>
    private List<JobAnswerButtonType> answers = new List<JobAnswerButtonType>();
    /// <summary>
    /// Maps each seated player to their seat so ServerJobFinished can unlock and empty it.
    /// </summary>
    private Dictionary<PlayerController, ActionEnterExitInteract> seatsDic = new Dictionary<PlayerController, ActionEnterExitInteract>();

    /// <summary>
    /// Degrees per second, so one full turn of the prize stand takes 360 / 15 = 24 seconds.
    /// </summary>
    private const float PrizeRotationSpeed = 15f;

    protected override void Awake()
    {
        base.Awake();

        // Each vote arrives through this event and is appended to answers in
        // OnPlayerSubbmitedAnswer.
        answerButton = GetComponent<JobMissionAnswerButton>();
        if (answerButton)
        {
            answerButton.onPlayerSubmittedAnswer += OnPlayerSubbmitedAnswer;
        }

        // StartJob also fails the job when fewer seats than players are found.
        SetMaxPlayers(4);

        // When a string fails to parse, TryParse leaves the field at Guid's default value.
        Guid.TryParse(quizSeatsGuidStr, out quizSeatsGuid);
        Guid.TryParse(masterTVGuidStr, out masterTVGuid);
        Guid.TryParse(deskScoreGuidStr, out deskScoreGuid);

        // Stops the win particles at load so they only play after ClientOnWin. This does nothing
        // if the GUID manager does not exist yet.
        StopWinParticles();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Each handler is paired with the id stored in the matching field. The handlers are
        // ClientSetCameraMode, ClientPlayDialog, ClientSetScore, ClientOnWin and ClientSetPrize.
        RPC_CLIENT_SET_CAMERA_MODE = networkObject.RegisterRPC(ClientSetCameraMode);
        RPC_CLIENT_PLAY_DIALOG = networkObject.RegisterRPC(ClientPlayDialog);
        RPC_CLIENT_SET_SCORE = networkObject.RegisterRPC(ClientSetScore);
        RPC_CLIENT_WIN = networkObject.RegisterRPC(ClientOnWin);
        RPC_CLIENT_SET_PRIZE = networkObject.RegisterRPC(ClientSetPrize);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only the server picks the prize. Random.Range with ints excludes the upper bound, so the
        // result is 0 to Length - 1. With an empty array it returns 0, and SetPrizeIndex_Internal
        // then has nothing to toggle.
        if (networkObject.IsServer())
        {
            int prizeIndex = UnityEngine.Random.Range(0, prizes.Length);
            SetPrizeIndex(prizeIndex);
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            // Applies the TV and desk that already exist, then registers callbacks for ones
            // assigned later, so the order of spawning does not matter.
            GUIDComponent component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(masterTVGuid);
            if (component)
            {
                OnMasterTVAssigned(component);
            }
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(masterTVGuid, OnMasterTVAssigned);

            component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(deskScoreGuid);
            if (component)
            {
                OnDeskScoreAssigned(component);
            }
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(deskScoreGuid, OnDeskScoreAssigned);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            // Removing the callbacks stops later assignments from touching a disabled mission.
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(masterTVGuid, OnMasterTVAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(deskScoreGuid, OnDeskScoreAssigned);
        }

        if (masterTV)
        {
            masterTV.TurnOff();
        }

        if (masterDesk)
        {
            // -1 is passed to the desk when the mission is disabled, in place of the quiz score.
            masterDesk.SetScore(-1);
        }

        // Only the server resets the four vote materials, so the highlight state is changed on one
        // side only.
        if (networkObject != null && networkObject.IsServer())
        {
            ServerSetMaterialType(JobAnswerButtonType.A, QuizMasterQuestionVote.QuestionVoteMaterialType.Normal);
            ServerSetMaterialType(JobAnswerButtonType.B, QuizMasterQuestionVote.QuestionVoteMaterialType.Normal);
            ServerSetMaterialType(JobAnswerButtonType.C, QuizMasterQuestionVote.QuestionVoteMaterialType.Normal);
            ServerSetMaterialType(JobAnswerButtonType.D, QuizMasterQuestionVote.QuestionVoteMaterialType.Normal);
        }
    }

    protected override void Update()
    {
        base.Update();

        if (prizeStandTransform)
        {
            // Multiplying by deltaTime makes the rate independent of frame rate. At 60 fps each
            // frame adds 0.25 degrees.
            prizeStandTransform.rotation *= Quaternion.AngleAxis(Time.deltaTime * PrizeRotationSpeed, Vector3.up);
        }
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        // Collects every seat object with the seats GUID that carries ActionEnterExitInteract.
        // Objects without that component are skipped.
        foreach (GUIDComponent component in UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(quizSeatsGuid))
        {
            ActionEnterExitInteract enterExitInteract = component.GetComponent<ActionEnterExitInteract>();
            if (enterExitInteract)
            {
                quizSeats.Add(enterExitInteract);
            }
        }

        // The job fails before base.StartJob runs, so no player is started when there are too few
        // seats. For example, 3 seats and 4 players fails here.
        if (quizSeats.Count < controllers.Count)
        {
            ServerJobFailed("Error: Not enough seats");
            return;
        }

        // The seats are copied before base.StartJob so they are ready when the per-player
        // ServerJobStarted pops from avaliableSeats.
        avaliableSeats.AddRange(quizSeats);
        base.StartJob(jobDispensor, controllers);
    }

    public override void ServerJobStarted()
    {
        base.ServerJobStarted();

        // The server loop drives the whole quiz. Clients only react to its RPCs.
        StartCoroutine(QuizLoop_Server());
    }

    protected override void OnServerJobFinished()
    {
        base.OnServerJobFinished();

        SetTVMusicState(QuizMasterTV.TVMusicState.End);
    }

    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);

        // Seats are taken from the end of the list. With seats [S0, S1, S2], the first player gets
        // S2 and the next gets S1. The seat is locked so the player cannot leave it during the
        // quiz.
        if (avaliableSeats.Count > 0)
        {
            ActionEnterExitInteract seat = avaliableSeats[avaliableSeats.Count - 1];
            avaliableSeats.RemoveAt(avaliableSeats.Count - 1);
            if (seat)
            {
                seat.RequestEnter(playerController);
                seat.SetLocked(true);
                seatsDic.Add(playerController, seat);
            }
        }

        // Subscribed so that a player whose character is destroyed quits the job.
        // ServerJobFinished unsubscribes again.
        playerController.onServerPlayerDestroyed += OnServerPlayerDestroyed;
    }

    protected override void ServerJobFinished()
    {
        base.ServerJobFinished();
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);
        // Undoes what ServerJobStarted set up: the destroy subscription, the answer buttons, the
        // locked seat and the camera focus.
        playerController.onServerPlayerDestroyed -= OnServerPlayerDestroyed;

        if (answerButton)
        {
            answerButton.HideAnswerButtons(playerController);
        }

        if (seatsDic.TryGetValue(playerController, out ActionEnterExitInteract seat) && seat)
        {
            // The seat is unlocked before EvacuateAll so the occupant can actually be removed.
            seat.SetLocked(false);
            seat.EvacuateAll(false);
        }

        playerController.SetOwnerCameraFocusPlayer();
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);

        // Money is always paid. The prize step below only runs when prizeIndex is inside the
        // prizes array and the entry exists.
        UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, rewardMoney);

        if (prizeIndex >= 0 && prizeIndex < prizes.Length)
        {
            QuizMasterPrize prize = prizes[prizeIndex];
            if (prize != null)
            {
                if (prize.prefab)
                {
                    Transform playerTransform = playerController.GetPlayerTransform();
                    if (playerTransform)
                    {
                        // The prefab spawns one unit above the player's position with no rotation.
                        NetworkPrefab.SpawnNetworkPrefab(prize.prefab, null, playerTransform.position + Vector3.up, Quaternion.identity, null);
                    }
                }

                if (prize.reward)
                {
                    // The reward is given to this player alone, wrapped in a one-element array.
                    prize.reward.Reward(new PlayerController[] { playerController });
                }
            }
        }
    }

    protected void ServerShake(float duration, float pow, float buildUpTime)
    {
        // Camera shakes are only issued by the server, which calls ShakeCamera on each controller
        // in the job.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        CameraShakeSettings shakeSettings = new CameraShakeSettings
        {
            buildUpTime = buildUpTime,
            pow = pow,
            duration = duration,
        };

        List<PlayerController> controllers = GetControllersOnJob();
        for (int i = 0; i < controllers.Count; ++i)
        {
            PlayerController controller = controllers[i];
            if (controller)
            {
                controller.ShakeCamera(shakeSettings);
            }
        }
    }

    private void OnServerPlayerDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        // Treats a destroyed character as leaving the quiz, which leads to ServerJobFinished for
        // that player.
        QuitJob(playerController);
    }

    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);

        // Several players can start on the same client, so the guard keeps a single client loop
        // running.
        if (quizLoopCoroutine == null)
        {
            quizLoopCoroutine = StartCoroutine(QuizLoop_Client());
        }

        // The minimap is hidden and locked, with this mission as the lock owner, for the whole
        // quiz. OnClientJobFinished reverses both steps.
        playerController.SetMinimapVisible(false);
        playerController.LockMinimap(this);

        WorldMissionManager missionManager = UnitySingleton<WorldMissionManager>.Instance;
        if (missionManager)
        {
            missionManager.StartCutscene(this, playerController, true);
        }

        // The local camera is set to the presenter without replication, because each client does
        // this for its own players on start.
        SetCameraMode_Internal(out CameraFocus _, QuizCameraMode.Presenter, false);
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        // Removes any line still on this player's canvas before the cutscene and minimap are
        // restored.
        HideDialog_Internal(playerController);

        WorldMissionManager missionManager = UnitySingleton<WorldMissionManager>.Instance;
        if (missionManager)
        {
            missionManager.StopCutscene(this, playerController);
        }

        playerController.UnlockMinimap(this);
        playerController.SetMinimapVisible(true);
        playerController.SetOwnerCameraFocusPlayer();
    }

    private void OnPlayerSubbmitedAnswer(PlayerController playerController, JobAnswerButtonType buttonType)
    {
        // Votes are stored in arrival order and judged later. The TV is also told who picked what.
        answers.Add(buttonType);

        if (masterTV)
        {
            masterTV.OnPlayerSubmittedAnswer(playerController, buttonType);
        }
    }

    private void OnDeskScoreAssigned(GUIDComponent component)
    {
        // Called both from OnEnable and from the GUID manager callback. The current score is
        // pushed at once so the desk shows the right value.
        masterDesk = component.GetComponent<QuizMasterDesk>();
        if (masterDesk)
        {
            masterDesk.SetScore(score);
        }
    }

    private void OnMasterTVAssigned(GUIDComponent component)
    {
        // The TV gets the questions data before being turned on, and its music starts in the Idle
        // state.
        masterTV = component.GetComponent<QuizMasterTV>();
        if (masterTV)
        {
            masterTV.SetQuestionsData(questionsData);
            if (masterTV)
            {
                masterTV.TurnOn();
                SetTVMusicState(QuizMasterTV.TVMusicState.Idle);
            }
        }
    }

    private IEnumerator QuizLoop_Client()
    {
        while (true)
        {
            yield return null;
        }
    }

    private IEnumerator QuizLoop_Server()
    {
        // A short delay before the quiz starts, counted in game time.
        yield return new WaitForSeconds(0.2f);

        // Without questions data the coroutine just ends, and the job is neither completed nor
        // failed here.
        if (questionsData == null)
        {
            yield break;
        }

        // The number of questions actually asked is the smaller of the data size and maxQuestions,
        // clamped at 0. For example, 12 questions with maxQuestions 5 gives 5, and 3 questions
        // gives 3.
        int lastQuestionNum = Mathf.Clamp(questionsData.GetQuestions().Length, 0, maxQuestions);

        yield return SetCameraMode(QuizCameraMode.Presenter);
        // The intro callback runs before each line to cut between the audience, players, prize and
        // presenter.
        yield return ServerShowDialog(QuizDialog.Intro, OnIntroDialogIndexPlayed);

        bool bFailedQuestion = false;
        bool bHasRanOutOfTimeAndNoAnswers = false;
        // The loop ends when the limit is reached or a question fails. The winner branch can also
        // break out early.
        while (questionNum < lastQuestionNum && !bFailedQuestion)
        {
            SetTVMusicState(QuizMasterTV.TVMusicState.Idle);

            // Incremented first so the first question is number 1. The TV and the score use this
            // value.
            questionNum++;
            yield return SetCameraMode(QuizCameraMode.Screen);
            ServerSetCurrentPage(QuizMasterTV.QuizTVPage.Questions);
            yield return PlayNextQuestionAndWaitForResponse(questionNum);

            JobAnswerButtonType[] selectedVotes = null;
            // Collects the most-voted buttons and classifies them as Correct, Wrong or Tie.
            QuizAnswerType answerType = GetQuizAnswerFromVotes(lastQuestionIndex, out selectedVotes);

            // Only a timeout with no votes at all counts as out of time. If the timer ran out
            // after some votes, those votes are judged normally.
            bHasRanOutOfTimeAndNoAnswers = HasRanOutOfTime() && selectedVotes.Length == 0;
            if (bHasRanOutOfTimeAndNoAnswers)
            {
                SetTVMusicState(QuizMasterTV.TVMusicState.IncorrectAnswer);
                yield return SetCameraMode(QuizCameraMode.Presenter);
                bFailedQuestion = true;
            }
            else
            {
                yield return new WaitForSeconds(1f);
                // Highlights the picked buttons for 2 seconds, then the coroutine returns them to
                // Normal.
                yield return ServerSetMaterialType(QuizMasterQuestionVote.QuestionVoteMaterialType.Picked, 2f, selectedVotes);

                // In a tie the first vote in arrival order decides. With votes [B, A, A, B], A and
                // B each have 2, so B, the first vote, is judged. The tied buttons are cleared to
                // Normal at once, because a duration of 0 sets and resets them in the same call.
                if (answerType == QuizAnswerType.Tie)
                {
                    SetTVMusicState(QuizMasterTV.TVMusicState.TiedAnswer);
                    yield return ServerSetMaterialType(QuizMasterQuestionVote.QuestionVoteMaterialType.Tie, 2f, selectedVotes);
                    yield return SetCameraMode(QuizCameraMode.Presenter);
                    yield return ServerShowDialog(QuizDialog.Tie);

                    yield return ServerSetMaterialType(QuizMasterQuestionVote.QuestionVoteMaterialType.Normal, 0f, selectedVotes);
                    answerType = GetQuizAnswerFromFirst(lastQuestionIndex, out JobAnswerButtonType selectedButton);
                    selectedVotes = new JobAnswerButtonType[] { selectedButton };
                    yield return SetCameraMode(QuizCameraMode.Screen);
                    yield return ServerSetMaterialType(QuizMasterQuestionVote.QuestionVoteMaterialType.Picked, 2f, selectedVotes);
                }

                // A wrong pick marks the question failed. The loop then exits and the Wrong dialog
                // and job failure follow after it.
                if (answerType == QuizAnswerType.Wrong)
                {
                    SetTVMusicState(QuizMasterTV.TVMusicState.IncorrectAnswer);
                    yield return ServerSetMaterialType(QuizMasterQuestionVote.QuestionVoteMaterialType.Wrong, 2f, selectedVotes);
                    bFailedQuestion = true;
                }
                else
                {
                    // The winner branch runs only on question number maxQuestions. The Correct
                    // highlight runs as a separate coroutine so it overlaps the winner dialog. The
                    // break skips the Correct dialog below, so the score step in its callback does
                    // not run for this question.
                    if (questionNum == maxQuestions)
                    {
                        yield return SetCameraMode(QuizCameraMode.Presenter);
                        StartCoroutine(ServerSetMaterialType(QuizMasterQuestionVote.QuestionVoteMaterialType.Correct, 2f, selectedVotes));
                        yield return ServerShowDialog(QuizDialog.Winner, OnWinnerDialogPlayed);
                        ServerSetCurrentPage(QuizMasterTV.QuizTVPage.Logo);
                        break;
                    }
                    else
                    {
                        SetTVMusicState(QuizMasterTV.TVMusicState.CorrectAnswer);
                        yield return ServerSetMaterialType(QuizMasterQuestionVote.QuestionVoteMaterialType.Correct, 2f, selectedVotes);
                    }
                }
            }

            // Reached after every question except the winner, whether it passed or failed.
            ServerSetCurrentPage(QuizMasterTV.QuizTVPage.Logo);

            yield return SetCameraMode(QuizCameraMode.Presenter);
            // Only a passed question plays the Correct dialog. Its callback updates the score on
            // the desk.
            if (!bFailedQuestion)
            {
                yield return ServerShowDialog(QuizDialog.Correct, OnCorrectAnswerDialogIndexPlayed);
                yield return new WaitForSeconds(1f);
            }
        }

        // Out of time is checked first because it also sets bFailedQuestion. Checking
        // bFailedQuestion first would play the Wrong dialog for a timeout.
        if (bHasRanOutOfTimeAndNoAnswers)
        {
            yield return ServerShowDialog(QuizDialog.OutOfTime);
            ServerJobFailed("Ran out of time");
        }
        else if (bFailedQuestion)
        {
            yield return ServerShowDialog(QuizDialog.Wrong, OnWrongAnswerDialogIndexPlayed);
            ServerJobFailed("Failed Question");
        }
        else
        {
            ServerJobCompleted();
        }
    }

    private IEnumerator OnWrongAnswerDialogIndexPlayed(int dialogIndex)
    {
        switch (dialogIndex)
        {
            case 1:
                yield return SetCameraMode(QuizCameraMode.Players);
                break;
            case 2:
                yield return SetCameraMode(QuizCameraMode.Presenter);
                break;
        }
    }

    private IEnumerator OnWinnerDialogPlayed(int dialogIndex)
    {
        yield return null;
        if (dialogIndex == 1)
        {
            networkObject.SendRPC(RPC_CLIENT_WIN, RPCRecievers.All);
            SetTVMusicState(QuizMasterTV.TVMusicState.Winner);
        }
    }

    private IEnumerator OnIntroDialogIndexPlayed(int dialogIndex)
    {
        switch (dialogIndex)
        {
            case 1:
                ServerHideDialog();
                yield return SetCameraMode(QuizCameraMode.Audience);
                yield return SetCameraMode(QuizCameraMode.Presenter);
                break;
            case 2:
                yield return SetCameraMode(QuizCameraMode.Players);
                break;
            case 3:
                yield return SetCameraMode(QuizCameraMode.Prize);
                yield return new WaitForSeconds(1f);
                break;
            case 4:
                yield return SetCameraMode(QuizCameraMode.Presenter);
                break;
        }
    }

    private IEnumerator OnCorrectAnswerDialogIndexPlayed(int dialogIndex)
    {
        switch (dialogIndex)
        {
            case 1:
                yield return SetCameraMode(QuizCameraMode.Score);
                yield return new WaitForSeconds(1f);
                SetScore(questionNum);
                break;
            case 2:
                yield return SetCameraMode(QuizCameraMode.Presenter);
                break;
        }
    }

    private void ServerSetCurrentPage(QuizMasterTV.QuizTVPage tvPage)
    {
        if (masterTV)
        {
            masterTV.SetCurrentPage(tvPage);
        }
    }

    private IEnumerator ServerShowDialog(QuizDialog quizDialog, Func<int, IEnumerator> onDialogPlayed = null)
    {
        // Picks one dialog variant at random. The same selection index is sent with every line so
        // clients show lines from the same variant.
        MissionDialogScriptableObject[] dialogs = GetDialogArray(quizDialog);
        if (dialogs != null && dialogs.Length > 0)
        {
            int selectionIndex = UnityEngine.Random.Range(0, dialogs.Length);
            int dialogIndex = 0;
            MissionDialogScriptableObject dialog = dialogs[selectionIndex];
            if (dialog)
            {
                MissionDialogData[] lines = dialog.GetDialogDatas();
                WaitForSeconds lineDelay = new WaitForSeconds(4f);
                while (dialogIndex < lines.Length)
                {
                    // The callback runs and is awaited before line dialogIndex is sent. The cut
                    // for a line therefore happens before its text appears. A 3-line dialog with
                    // no waits in its callback lasts 12 seconds.
                    if (onDialogPlayed != null)
                    {
                        yield return onDialogPlayed(dialogIndex);
                    }

                    ServerShowDialogPiece_Internal(quizDialog, selectionIndex, dialogIndex++);
                    yield return lineDelay;
                }
            }
        }

        // The dialog is always hidden at the end, including when the array is null or empty, so no
        // line is left on screen.
        ServerHideDialog();
    }

    /// <summary>
    /// Sets the material on every listed button, waits for duration, then puts them back to Normal.
    /// A duration of 0 or less sets and clears them in the same frame. The params array allows one
    /// or many buttons.
    /// </summary>
    private IEnumerator ServerSetMaterialType(QuizMasterQuestionVote.QuestionVoteMaterialType materialType, float duration, params JobAnswerButtonType[] buttonTypes)
    {
        if (buttonTypes != null)
        {
            for (int i = 0; i < buttonTypes.Length; ++i)
            {
                ServerSetMaterialType(buttonTypes[i], materialType);
            }
        }

        if (duration > 0f)
        {
            yield return new WaitForSeconds(duration);
        }

        if (buttonTypes != null)
        {
            for (int i = 0; i < buttonTypes.Length; ++i)
            {
                ServerSetMaterialType(buttonTypes[i], QuizMasterQuestionVote.QuestionVoteMaterialType.Normal);
            }
        }
    }

    /// <summary>
    /// Passes the material change to the TV. If no TV is assigned, nothing happens.
    /// </summary>
    private void ServerSetMaterialType(JobAnswerButtonType buttonType, QuizMasterQuestionVote.QuestionVoteMaterialType materialType)
    {
        if (masterTV)
        {
            masterTV.ServerSetMaterialType(buttonType, materialType);
        }
    }

    private void ServerHideDialog()
    {
        // Sending None with zero indices tells every receiver to hide its dialog.
        ServerShowDialogPiece_Internal(QuizDialog.None, 0, 0);
    }

    private void ServerShowDialogPiece_Internal(QuizDialog quizDialog, int selectionIndex, int dialogIndex)
    {
        // Only the server broadcasts dialog. The enum and both indices are cast to bytes for the
        // RPC.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_PLAY_DIALOG, RPCRecievers.All, (byte)quizDialog, (byte)selectionIndex, (byte)dialogIndex);
    }

    private void ShowDialog_Internal(MissionDialogData dialogData)
    {
        // Only local players on this job get the line, each on their own mission canvas.
        List<PlayerController> controllers = GetLocalControllersOnJob();
        for (int i = 0; i < controllers.Count; ++i)
        {
            PlayerController controller = controllers[i];
            if (controller)
            {
                UIPlayerBasedMissionCanvas canvas = GetMissionCanvas(controller);
                if (canvas)
                {
                    canvas.ShowMissionDialog(dialogData, false);
                }
            }
        }
    }

    private void HideDialog_Internal()
    {
        List<PlayerController> controllers = GetLocalControllersOnJob();
        for (int i = 0; i < controllers.Count; ++i)
        {
            PlayerController controller = controllers[i];
            if (controller)
            {
                HideDialog_Internal(controller);
            }
        }
    }

    /// <summary>
    /// Hides the dialog immediately, with a duration of 0.
    /// </summary>
    private void HideDialog_Internal(PlayerController controller)
    {
        UIPlayerBasedMissionCanvas canvas = GetMissionCanvas(controller);
        if (canvas)
        {
            canvas.HideMissionDialog(0f);
        }
    }

    private void PlayWinParticles()
    {
        // The particles are found by GUID at call time, so only objects currently registered under
        // that GUID are played.
        if (UnitySingleton<GUIDComponentManager>.Instance && Guid.TryParse(quizWinParticlesGuidStr, out Guid guid))
        {
            List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(guid);
            for (int i = 0; i < guidComponents.Count; ++i)
            {
                GUIDComponent guidComponent = guidComponents[i];
                if (guidComponent)
                {
                    BaseParticle particle = guidComponent.GetComponent<BaseParticle>();
                    if (particle)
                    {
                        particle.Play();
                    }
                }
            }
        }
    }

    private void StopWinParticles()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance && Guid.TryParse(quizWinParticlesGuidStr, out Guid guid))
        {
            List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(guid);
            // Unlike PlayWinParticles, this method checks the returned list for null.
            if (guidComponents != null)
            {
                for (int i = 0; i < guidComponents.Count; ++i)
                {
                    GUIDComponent guidComponent = guidComponents[i];
                    if (guidComponent)
                    {
                        BaseParticle particle = guidComponent.GetComponent<BaseParticle>();
                        if (particle)
                        {
                            particle.Stop();
                        }
                    }
                }
            }
        }
    }

    private void ClientSetPrize(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server skips the prize update because SetPrizeIndex has already applied it there.
        if (networkObject.IsServer())
        {
            return;
        }

        SetPrizeIndex_Internal(reader.ReadByte());
    }

    private void ClientSetScore(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server skips the score update because SetScore has already applied it there.
        if (networkObject.IsServer())
        {
            return;
        }

        SetScore_Internal(reader.ReadByte());
    }

    private void ClientPlayDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        // This handler has no server check, so any peer that receives the RPC shows the line, the
        // server included. The selection index is checked against the array length before the line
        // is read.
        QuizDialog quizDialog = (QuizDialog)reader.ReadByte();
        if (quizDialog == QuizDialog.None)
        {
            HideDialog_Internal();
            return;
        }

        byte selectionIndex = reader.ReadByte();
        byte dialogIndex = reader.ReadByte();

        MissionDialogScriptableObject[] dialogArray = GetDialogArray(quizDialog);
        if (dialogArray != null && dialogArray.Length > selectionIndex)
        {
            ShowDialog_Internal(dialogArray[selectionIndex].GetDialogDatas()[dialogIndex]);
        }
    }

    private void ClientSetCameraMode(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server skips this handler. The mode is applied locally without replication so it is
        // not sent out again.
        if (networkObject.IsServer())
        {
            return;
        }

        QuizCameraMode cameraMode = (QuizCameraMode)reader.ReadByte();
        SetCameraMode_Internal(out CameraFocus _, cameraMode, false);
    }

    private void ClientOnWin(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayWinParticles();
    }

    private MissionDialogScriptableObject[] GetDialogArray(QuizDialog quizDialog)
    {
        // None and any unlisted value return null. ServerShowDialog then plays no lines and only
        // hides the dialog.
        switch (quizDialog)
        {
            case QuizDialog.Intro:
                return introDialog;
            case QuizDialog.Correct:
                return correctDialog;
            case QuizDialog.Wrong:
                return wrongDialog;
            case QuizDialog.Tie:
                return tieDialog;
            case QuizDialog.Winner:
                return winnerDialog;
            case QuizDialog.OutOfTime:
                return outOfTimeDialog;
        }

        return null;
    }

    private IEnumerator SetCameraMode(QuizCameraMode cameraMode, bool bReplicate = true)
    {
        // After switching the focus, the coroutine waits one frame so the animator trigger can
        // take effect. It then waits until the animator's current state on layer 0 has played
        // through, whatever mode was chosen. If the focus is a CameraFocusLookAt, it also waits
        // until smoothing finishes.
        SetCameraMode_Internal(out CameraFocus cameraFocus, cameraMode, bReplicate);

        yield return null;

        if (cameraAnimator)
        {
            yield return new WaitUntil(() => (cameraAnimator && cameraAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f));
        }

        CameraFocusLookAt lookAt = cameraFocus as CameraFocusLookAt;
        if (lookAt)
        {
            yield return new WaitUntil(() => (lookAt && lookAt.HasFinishedSmoothing()));
        }
    }

    private void SetCameraMode_Internal(out CameraFocus cameraFocus, QuizCameraMode cameraMode, bool bReplicate = true)
    {
        // Only controllers local to this peer are moved. Other peers apply the mode through the
        // RPC.
        List<PlayerController> controllers = GetLocalControllersOnJob();
        cameraFocus = null;
        switch (cameraMode)
        {
            case QuizCameraMode.Screen:
                {
                    cameraFocus = screenCameraFocus;
                }
                break;
            case QuizCameraMode.Presenter:
                {
                    cameraFocus = presenterCameraFocus;
                }
                break;
            case QuizCameraMode.Players:
                {
                    cameraFocus = playersCameraFocus;
                }
                break;
            case QuizCameraMode.Audience:
                {
                    cameraFocus = animatedCamera;
                    // Audience is the only mode that fires the animator. Its focus follows the
                    // animated camera.
                    if (cameraAnimator)
                    {
                        cameraAnimator.SetTrigger("tAudience");
                    }
                }
                break;
            case QuizCameraMode.Score:
                {
                    cameraFocus = scoreCameraFocus;
                }
                break;
            case QuizCameraMode.Prize:
                {
                    cameraFocus = prizeCamera;
                }
                break;
        }

        // A null focus, such as an unassigned field, leaves player cameras unchanged.
        if (cameraFocus)
        {
            foreach (PlayerController controller in controllers)
            {
                if (controller)
                {
                    controller.SetOwnerCameraFocus(cameraFocus, true);
                }
            }
        }

        // On the server the mode is still replicated to the other peers as a byte, even when the
        // focus is null.
        if (networkObject != null && networkObject.IsServer() && bReplicate)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_CAMERA_MODE, RPCRecievers.Others, (byte)cameraMode);
        }
    }

    private UIPlayerBasedMissionCanvas GetMissionCanvas(PlayerController playerController)
    {
        // Returns null when the controller or its player UI is missing. Callers check the result
        // before use.
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                return playerBasedUI.GetUIMissionCanvas();
            }
        }

        return null;
    }

    private int PlayNextQuestion(int questionNum)
    {
        // Picks a question that has not been played, registers it on the TV with its number, and
        // shows the answer buttons to all players.
        int questionIndex = GetUnusedQuestionIndex();
        SetQuestionIndex(questionNum, questionIndex);

        if (answerButton)
        {
            answerButton.ShowAnswerButtonsAll();
        }

        return questionIndex;
    }

    private IEnumerator PlayNextQuestionAndWaitForResponse(int questionNum)
    {
        // Suspense music plays while the timer runs.
        SetTVMusicState(QuizMasterTV.TVMusicState.Suspense);

        int questionIndex = PlayNextQuestion(questionNum);
        if (masterTV)
        {
            masterTV.StartTimer();
        }

        lastQuestionIndex = questionIndex;
        // The wait ends when the answer button stops waiting for responses or the TV timer
        // expires, whichever comes first. Without an answer button, only the timer can end it.
        yield return new WaitUntil(() => ((answerButton && !answerButton.IsWaitingForPlayerResponse()) || HasRanOutOfTime()));

        if (masterTV)
        {
            masterTV.StopTimer();
        }

        if (answerButton)
        {
            answerButton.HideAnswerButtonsAll();
        }
    }

    private bool HasRanOutOfTime()
    {
        // Returns false when no TV is assigned.
        return masterTV && masterTV.HasRanOutOfTime();
    }

    private void SetQuestionIndex(int questionNum, int questionIndex, bool bAddToPlayed = true)
    {
        // The vote list is cleared for the new question so earlier votes are never counted again.
        answers.Clear();

        // The index is added to playedQuestions only once, and only when bAddToPlayed is true.
        // Every call in this class uses the default true.
        if (!playedQuestions.Contains(questionIndex) && bAddToPlayed)
        {
            playedQuestions.Add(questionIndex);
        }

        if (masterTV)
        {
            masterTV.SetQuestionIndex(questionNum, questionIndex);
        }
    }

    private QuizAnswerType GetQuizAnswerFromVotes(int questionIndex, out JobAnswerButtonType[] selectedButton)
    {
        selectedButton = null;

        if (questionsData != null)
        {
            QuizMasterQuestion[] questions = questionsData.GetQuestions();
            if (questions != null && questionIndex < questions.Length)
            {
                JobAnswerButtonType correctAnswer = questions[questionIndex].correctAnswer;
                // Counts the votes for each button. It then keeps every button tied at the highest
                // count, so the out array can hold several buttons, or none when nobody voted.
                Dictionary<JobAnswerButtonType, int> buttonVotes = new Dictionary<JobAnswerButtonType, int>();
                for (int i = 0; i < answers.Count; ++i)
                {
                    if (buttonVotes.ContainsKey(answers[i]))
                    {
                        buttonVotes[answers[i]]++;
                    }
                    else
                    {
                        buttonVotes.Add(answers[i], 1);
                    }
                }

                List<JobAnswerButtonType> mostPickedButtons = new List<JobAnswerButtonType>();
                int maxVotes = 0;
                foreach (KeyValuePair<JobAnswerButtonType, int> pair in buttonVotes)
                {
                    if (pair.Value > maxVotes)
                    {
                        maxVotes = pair.Value;
                        mostPickedButtons.Clear();
                        mostPickedButtons.Add(pair.Key);
                    }
                    else if (pair.Value == maxVotes)
                    {
                        mostPickedButtons.Add(pair.Key);
                    }
                }

                selectedButton = mostPickedButtons.ToArray();

                // Two or more top buttons is a tie. A single top button is correct when it shares
                // a bit with correctAnswer, so a correctAnswer with several bits accepts each of
                // them. For example, votes [A, C, A] give A 2 and C 1, so A is judged. No votes or
                // missing data give Wrong.
                if (mostPickedButtons.Count > 1)
                {
                    return QuizAnswerType.Tie;
                }
                else if (mostPickedButtons.Count > 0 && (mostPickedButtons[0] & correctAnswer) != 0)
                {
                    return QuizAnswerType.Correct;
                }
            }
        }

        return QuizAnswerType.Wrong;
    }

    private QuizAnswerType GetQuizAnswerFromFirst(int questionIndex, out JobAnswerButtonType selectedButton)
    {
        // A and Wrong are returned when the data or the question is missing. Otherwise the first
        // vote received is judged with the same bit test as GetQuizAnswerFromVotes.
        selectedButton = JobAnswerButtonType.A;
        if (questionsData != null)
        {
            QuizMasterQuestion[] questions = questionsData.GetQuestions();
            if (questions != null && questionIndex < questions.Length)
            {
                JobAnswerButtonType correctAnswer = questions[questionIndex].correctAnswer;
                selectedButton = answers[0];

                if ((correctAnswer & answers[0]) != 0)
                {
                    return QuizAnswerType.Correct;
                }

                return QuizAnswerType.Wrong;
            }
        }

        return QuizAnswerType.Wrong;
    }

    private int GetUnusedQuestionIndex()
    {
        if (questionsData != null)
        {
            QuizMasterQuestion[] questions = questionsData.GetQuestions();
            if (questions != null)
            {
                // Starts at a random index. If that question was already played, it walks forward,
                // wrapping to 0, for up to Length steps. With 5 questions, {2, 3} played and a
                // random start of 2, it tries 3, then 4, and returns 4. If every question was
                // played, it logs an error and returns 0.
                int questionIndex = UnityEngine.Random.Range(0, questions.Length);
                if (!playedQuestions.Contains(questionIndex))
                {
                    return questionIndex;
                }

                for (int i = 0; i < questions.Length; ++i)
                {
                    questionIndex++;
                    if (questionIndex >= questions.Length)
                    {
                        questionIndex = 0;
                    }

                    if (!playedQuestions.Contains(questionIndex))
                    {
                        return questionIndex;
                    }
                }

                Debug.LogError("All questions have been played, returning Question 0");
            }
        }

        return 0;
    }

    private void SetTVMusicState(QuizMasterTV.TVMusicState musicState)
    {
        if (masterTV)
        {
            masterTV.SetTVMusicState(musicState);
        }
    }

    private void SetScore(int score)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // The score goes to clients as a byte, then the server applies it locally. ClientSetScore
        // skips the server, so the value is not applied twice.
        networkObject.SendRPC(RPC_CLIENT_SET_SCORE, true, RPCRecievers.All, (byte)score);
        SetScore_Internal(score);
    }

    private void SetScore_Internal(int score)
    {
        this.score = score;
        if (masterDesk)
        {
            masterDesk.SetScore(score);
        }
    }

    private void SetPrizeIndex(int prizeIndex)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_PRIZE, true, RPCRecievers.All, (byte)prizeIndex);
        SetPrizeIndex_Internal(prizeIndex);
    }

    private void SetPrizeIndex_Internal(int prizeIndex)
    {
        // Only the chosen prize's world instance is active. Every other prize's instance is
        // deactivated, and entries without one are skipped.
        this.prizeIndex = prizeIndex;
        for (int i = 0; i < prizes.Length; ++i)
        {
            if (prizes[i].worldInstance)
            {
                prizes[i].worldInstance.SetActive(i == prizeIndex);
            }
        }
    }

    /// <summary>
    /// Returns null, so this mission sends no job information message.
    /// </summary>
    public override IHawkMessage GetJobInformationMessage()
    {
        return null;
    }
}
