/*
 * Shows one quiz answer: its text, a row of voter portrait slots, and a highlight image whose
 * material marks the answer as picked, correct, wrong or tied. AppendVote fills the slots in order
 * and ClearVotes hides them all. Whether a slot's GameObject is active is the only record of
 * whether that slot is in use.
 */
using TMPro;
using UnityEngine;
using HawkNetworking;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class QuizMasterQuestionVote : MonoBehaviour
{
    [SerializeField]
    TextMeshProUGUI text = default;
    [SerializeField]
    QuizMasterPlayerVote[] voterSlots = default;
    [SerializeField]
    Image image = default;

    [SerializeField]
    Material correctMaterial = default;
    [SerializeField]
    Material wrongMaterial = default;
    [SerializeField]
    Material tieMaterial = default;
    [SerializeField]
    Material pickedMaterial = default;

    public enum QuestionVoteMaterialType
    {
        Normal,
        Picked,
        Correct,
        Wrong,
        Tie
    }

    public void SetQuestion(string question)
    {
        if (text)
        {
            text.text = question;
        }
    }

    /// <summary>
    /// Fills the first slot whose GameObject is inactive in the hierarchy. When every slot is
    /// already shown, the vote is dropped and only an error is logged.
    /// </summary>
    public void AppendVote(Texture texture)
    {
        for (int i = 0; i < voterSlots.Length; ++i)
        {
            if (!voterSlots[i].gameObject.activeInHierarchy)
            {
                voterSlots[i].SetTexture(texture);
                voterSlots[i].gameObject.SetActive(true);
                return;
            }
        }

        Debug.LogError("Not enough vote slots left");
    }

    public void ClearVotes()
    {
        for (int i = 0; i < voterSlots.Length; ++i)
        {
            voterSlots[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Normal hides the highlight image instead of swapping its material, and the last material
    /// stays on it. Every other type enables the image and assigns that type's material, but skips
    /// the swap if that material is unassigned.
    /// </summary>
    public void SetVoteMaterialType(QuestionVoteMaterialType materialType)
    {
        Material replacementMaterial = null;
        bool bEnabled = true;
        switch (materialType)
        {
            case QuestionVoteMaterialType.Normal:
                bEnabled = false;
                break;
            case QuestionVoteMaterialType.Correct:
                replacementMaterial = correctMaterial;
                break;
            case QuestionVoteMaterialType.Wrong:
                replacementMaterial = wrongMaterial;
                break;
            case QuestionVoteMaterialType.Picked:
                replacementMaterial = pickedMaterial;
                break;
            case QuestionVoteMaterialType.Tie:
                replacementMaterial = tieMaterial;
                break;
        }

        if (image)
        {
            image.enabled = bEnabled;

            if (replacementMaterial)
            {
                image.material = replacementMaterial;
            }
        }
    }
}
