// Stand-in for the modding SDK's ModWobblyLife.ModClothingPiece (the SDK is not here; no mod is loaded): a mod's
// clothing item, holding the settings the game copies onto its own clothing piece.
using UnityEngine;

namespace ModWobblyLife
{
    public enum ModClothingSelectionType
    {
        Hat = 0,
        Top = 1,
        Bottom = 2
    }

    public class ModClothingPiece : MonoBehaviour
    {
        public ModClothingSelectionType selectionType;
        public SkinnedMeshRenderer skinnedMeshRenderer;
        public Sprite iconSprite;
        public int materialPropertyIndex;
        public bool bIsAllowedToChangePrimaryColor = true;
        public Color defaultPrimaryColor = Color.white;

        public ModClothingSelectionType GetClothingSelectionType() => selectionType;
        public SkinnedMeshRenderer GetSkinnedMeshRenderer() => skinnedMeshRenderer;
        public Sprite GetIconSprite() => iconSprite;
        public int GetMaterialPropertyIndex() => materialPropertyIndex;
        public bool IsAllowedToChangePrimaryColor() => bIsAllowedToChangePrimaryColor;
        public Color GetDefaultPrimaryColor() => defaultPrimaryColor;
    }
}
