/*
 * Asset holding the quiz question list for the quiz job.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "QuizMasterQuestionsData", menuName = "ScriptableObjects/Job/QuizMasterQuestionsData", order = 1)]
public class QuizMasterQuestionsData : ScriptableObject
{
    [SerializeField] private QuizMasterQuestion[] questions;

	/// <summary>
	/// Forces every question to exactly four answers when edited; extra entries are cut and missing
	/// ones are added as null.
	/// </summary>
	private void OnValidate()
	{
        if (questions == null)
        {
            return;
        }

        for (int i = 0; i < questions.Length; i++)
        {
            Array.Resize(ref questions[i].answerSelections, 4);
        }
    }

	public QuizMasterQuestion[] GetQuestions()
    {
        return questions;
    }
}
