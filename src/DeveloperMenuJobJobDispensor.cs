/*
 * Empty class deriving from DeveloperMenuBase; it adds no state or behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuJobJobDispensor : DeveloperMenuBase
{
    
}
