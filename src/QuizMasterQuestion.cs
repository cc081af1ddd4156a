/*
 * One quiz question with its correct answer and four answer texts.
 */
using System;
using UnityEngine;

[Serializable]
public class QuizMasterQuestion
{
    [SerializeField] public string question;
    [EnumFlag][SerializeField] public JobAnswerButtonType correctAnswer;
    [SerializeField] public string[] answerSelections = new string[4];
}
