using UnityEngine;

/// <summary>
/// The expressions of a character's face: one material per expression, put into the face's
/// material slot.
/// </summary>
[DisallowMultipleComponent]
public class CharacterFace : MonoBehaviour
{
    [SerializeField] private Renderer faceRenderer;
    [SerializeField] private int faceMaterialIndex;
    [SerializeField] private Material[] expressions;

    /// <summary>
    /// An index outside the expressions, or a missing face slot, changes nothing.
    /// </summary>
    public void SetExpressionIndex(int expressionIndex)
    {
        if (!faceRenderer || expressions == null || expressionIndex < 0 || expressionIndex >= expressions.Length)
        {
            return;
        }

        Material[] materials = faceRenderer.sharedMaterials;
        if (faceMaterialIndex < 0 || faceMaterialIndex >= materials.Length)
        {
            return;
        }

        materials[faceMaterialIndex] = expressions[expressionIndex];
        faceRenderer.sharedMaterials = materials;
    }
}
