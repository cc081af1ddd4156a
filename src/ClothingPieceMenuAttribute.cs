/*
 * Property attribute holding the clothing selection types a menu may offer; a single-type call
 * picks the second constructor, which wraps it in an array.
 */
using UnityEngine;

public class ClothingPieceMenuAttribute : PropertyAttribute {
    public ClothingSelectionType[] selectionTypes;

    /// <param name="selectionTypes">Limit the selections.</param>
    public ClothingPieceMenuAttribute(params ClothingSelectionType[] selectionTypes) {
        this.selectionTypes = selectionTypes;
    }

    public ClothingPieceMenuAttribute(ClothingSelectionType selectionType) {
        this.selectionTypes = new[] { selectionType };
    }
}
