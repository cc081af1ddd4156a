/*
 * Data-free property attribute selecting a drawer for a music field.
 */
using UnityEngine;

public class MusicControllerAttribute : PropertyAttribute {
    public MusicControllerAttribute() { }
}
