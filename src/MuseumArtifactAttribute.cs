/*
 * Data-free property attribute that tags a field for a matching drawer.
 */
using UnityEngine;

public class MuseumArtifactAttribute : PropertyAttribute {
    public MuseumArtifactAttribute() { }
}
