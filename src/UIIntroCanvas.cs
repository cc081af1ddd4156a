/*
 * Plays the intro and moves to the main menu when the video player reaches its end point or when
 * any key is pressed; both paths call GameInstance.Load with LoadScene.MainMenu.
 */
using UnityEngine;
using UnityEngine.Video;
public class UIIntroCanvas : UICanvas
{
    [SerializeField]
    private VideoPlayer videoPlayer;

    protected override void Awake()
    {
        base.Awake();
        if (videoPlayer)
        {
            videoPlayer.loopPointReached += OnVideoFinished;
        }
    }

    private void Update()
    {
        if (Input.anyKeyDown)
        {
            LoadMainMenu();
        }
    }

    private void LoadMainMenu()
    {
        UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu, null);
    }

    private void OnVideoFinished(VideoPlayer source)
    {
        LoadMainMenu();
    }
}
