// The start's part: the player-based panels that jobs, arcade cabinets, arcade games and sleep show (the job
// component canvas with its widgets, the race countdown, the cabinet's screen, the arcade games' canvases, the sleep
// effect), and the arcade's scoreboard canvas the game loads from Resources ("Prefabs/UI/Arcade-Canvas"). Art the
// start lacks (sprites) is left empty.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Prefabs
{
    /// <summary>The job widgets over the game, each hidden until a job shows it: the timer, the stopwatch (job icon
    /// and time), the objective (job icon and a text line the job shows or hides), the arrow (the arrow camera's
    /// picture), the miner's ore popups (a pool of three, each animated in and out) and the quiz's A-D answer
    /// buttons, each calling its handler.</summary>
    static UIJobComponentCanvas JobComponentCanvas(Transform parent)
    {
        UIJobComponentCanvas canvas = ChildCanvas<UIJobComponentCanvas>(parent, "JobComponent-Canvas");
        Transform root = canvas.transform;
        UIJobComponentJobTimer timer = Ui.Child<UIJobComponentJobTimer>(root, "JobTimer");
        timer.Set("timerText", Ui.Child<TextMeshProUGUI>(timer.transform, "Time"));
        UIJobComponentJobStopwatch stopwatch = Ui.Child<UIJobComponentJobStopwatch>(root, "JobStopwatch");
        stopwatch.Set("jobIcon", Ui.Child<Image>(stopwatch.transform, "Icon")).Set("timerText", Ui.Child<Text>(stopwatch.transform, "Time"));
        UIJobComponentJobIconObjective objective = Ui.Child<UIJobComponentJobIconObjective>(root, "JobObjective");
        GameObject line = Ui.Child(objective.transform, "Objective");
        objective.Set("iconImage", Ui.Child<Image>(objective.transform, "Icon")).Set("objectiveText", Ui.Child<Text>(line.transform, "Text"))
            .Set("objectiveParent", line);
        UIJobComponentJobArrow arrow = Ui.Child<UIJobComponentJobArrow>(root, "JobArrow");
        arrow.Set("arrowImage", Ui.Child<RawImage>(arrow.transform, "Arrow"));
        UIJobComponentJobMiner miner = Ui.Child<UIJobComponentJobMiner>(root, "JobMiner");
        for (int i = 0; i < 3; i++)
        {
            UIJobMinerOreDisplay ore = Ui.Child<UIJobMinerOreDisplay>(miner.transform, "OreDisplay " + (i + 1));
            ore.Set("valueText", Ui.Child<TextMeshProUGUI>(ore.transform, "Value")).Set("gemImage", Ui.Child<Image>(ore.transform, "Gem"));
        }
        UIJobComponentJobAnswerButtons answers = Ui.Child<UIJobComponentJobAnswerButtons>(root, "JobAnswerButtons");
        PrefabButton(answers.transform, "A", answers.OnAButtonClicked);
        PrefabButton(answers.transform, "B", answers.OnBButtonClicked);
        PrefabButton(answers.transform, "C", answers.OnCButtonClicked);
        PrefabButton(answers.transform, "D", answers.OnDButtonClicked);
        return canvas.Set("jobTimer", timer).Set("jobStopwatch", stopwatch).Set("jobObjective", objective).Set("jobArrow", arrow)
            .Set("jobMiner", miner).Set("jobAnswerButtons", answers);
    }

    /// <summary>The race's start countdown: an image each for 3, 2, 1 and go.</summary>
    static UIRaceJobComponentCanvas RaceJobComponentCanvas(Transform parent)
    {
        UIRaceJobComponentCanvas canvas = ChildCanvas<UIRaceJobComponentCanvas>(parent, "RaceJobComponent-Canvas");
        UIRaceJobComponentJobStartCountdown countdown = Ui.Child<UIRaceJobComponentJobStartCountdown>(canvas.transform, "StartCountdown");
        countdown.Set("threeImage", Ui.Child<Image>(countdown.transform, "3")).Set("twoImage", Ui.Child<Image>(countdown.transform, "2"))
            .Set("oneImage", Ui.Child<Image>(countdown.transform, "1")).Set("goImage", Ui.Child<Image>(countdown.transform, "Go"));
        return canvas.Set("startCountdown", countdown);
    }

    /// <summary>The arcade cabinet's screen: the picture its game draws into.</summary>
    static UIPlayerBasedArcadeMachineCanvas ArcadeMachineCanvas(Transform parent)
    {
        UIPlayerBasedArcadeMachineCanvas canvas = ChildCanvas<UIPlayerBasedArcadeMachineCanvas>(parent, "ArcadeMachine-Canvas");
        return canvas.Set("image", Ui.Child<RawImage>(canvas.transform, "Screen"));
    }

    /// <summary>The arcade games' canvas under the gamemode canvas: the trash dispensor's round prompt (its text) and
    /// the rainbow board's in-game panel (the colour of the stand in play).</summary>
    static UIPlayerBasedArcadeCanvas ArcadeCanvas(Transform parent)
    {
        UIPlayerBasedArcadeCanvas canvas = ChildCanvas<UIPlayerBasedArcadeCanvas>(parent, "Arcade-Canvas");
        UIPlayerBasedTrashDispensorCanvas trash = ChildCanvas<UIPlayerBasedTrashDispensorCanvas>(canvas.transform, "TrashDispensor-Canvas");
        UIPlayerBasedTrashDispensorRoundStartPrompt prompt = Ui.Child<UIPlayerBasedTrashDispensorRoundStartPrompt>(trash.transform, "RoundStartPrompt");
        trash.Set("roundStartPrompt", prompt.Set("text", Ui.Child<Text>(prompt.transform, "Text")));
        UIPlayerBasedRainbowBoardCanvas rainbow = ChildCanvas<UIPlayerBasedRainbowBoardCanvas>(canvas.transform, "RainbowBoard-Canvas");
        UIPlayerBasedRainbowBoardInGame inGame = Ui.Child<UIPlayerBasedRainbowBoardInGame>(rainbow.transform, "InGame");
        rainbow.Set("inGameUI", inGame.Set("currentStandImage", Ui.Child<Image>(inGame.transform, "CurrentStand")));
        return canvas.Set("trashDispensorCanvas", trash).Set("rainbowBoardCanvas", rainbow);
    }

    /// <summary>The sleep effect: a screen-wide image whose material the effect fades to sleep and back (no dream
    /// pictures: their sprites are art).</summary>
    static UIPlayerBasedEffectsSleep SleepEffect(Transform parent)
    {
        UIPlayerBasedEffectsSleep sleep = Ui.Child<UIPlayerBasedEffectsSleep>(parent, "Sleep");
        return sleep.Set("sleepEffectImage", sleep.gameObject.AddComponent<RawImage>());
    }

    /// <summary>The arcade's scoreboard between rounds: its countdown and a row per player (name, three points and
    /// the winning point).</summary>
    static GameObject ArcadeScoreboardCanvas()
    {
        UIArcadeCanvas canvas = Canvas<UIArcadeCanvas>("Arcade-Canvas");
        UIArcadeScoreboard scoreboard = Ui.Child<UIArcadeScoreboard>(canvas.transform, "Scoreboard");
        UIArcadeScoreboardCountdown countdown = Ui.Child<UIArcadeScoreboardCountdown>(scoreboard.transform, "Countdown");
        countdown.Set("countDownText", Ui.Child<Text>(countdown.transform, "Text"));
        UIArcadeScoreboardPlayer[] rows = new UIArcadeScoreboardPlayer[4];
        for (int i = 0; i < rows.Length; i++)
        {
            rows[i] = Ui.Child<UIArcadeScoreboardPlayer>(scoreboard.transform, "Player " + (i + 1));
            Transform row = rows[i].transform;
            rows[i].Set("playerNameText", Ui.Child<Text>(row, "Name")).Set("score1", Ui.Child<Image>(row, "Score 1"))
                .Set("score2", Ui.Child<Image>(row, "Score 2")).Set("score3", Ui.Child<Image>(row, "Score 3")).Set("winScore", Ui.Child<Image>(row, "Win"));
        }
        canvas.Set("arcadeScoreboard", scoreboard.Set("countdown", countdown).Set("playerScores", rows));
        return canvas.gameObject;
    }
}
