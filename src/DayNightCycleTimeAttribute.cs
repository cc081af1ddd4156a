/*
 * Data-free property attribute marking a field for its matching drawer.
 */
using UnityEngine;

public class DayNightCycleTimeAttribute : PropertyAttribute {
    public DayNightCycleTimeAttribute() { }
}
