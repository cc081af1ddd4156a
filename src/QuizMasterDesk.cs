/*
 * Shows a quiz score as text and plays a point sound for positive scores, and defines a
 * serializable record that pairs a prize's world object, prefab and reward.
 */
using System;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

public class QuizMasterDesk : MonoBehaviour
{
    [SerializeField]
    private TextMeshPro scoreText;

    [SerializeField]
    private SoundRoom soundRoom = SoundRoom.TV_Studio;
    [SerializeField, EventRef]
    private string scoreChangeSound = "event:/Objects/Quiz/Objects_Quiz_AddPoint";

    public void SetScore(int score)
    {
        SetScore_Internal(score);
    }

    private void SetScore_Internal(int score)
    {
        if (scoreText)
        {
            // Zero or negative shows "-" with no sound; any positive value, e.g. 3, shows "3" and
            // plays the sound even if the score did not change.
            if (score > 0)
            {
                scoreText.text = score.ToString();

                WobblySoundRoomManager.PlayOneShot(soundRoom, scoreChangeSound, transform.position);
            }
            else
            {
                scoreText.text = "-";
            }
        }
    }
}

[Serializable]
public class QuizMasterPrize
{
    public GameObject worldInstance;
    public GameObject prefab;

    public RewardData reward;
}
