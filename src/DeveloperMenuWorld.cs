/*
 * An empty public subclass of DeveloperMenuBase, with a blank body.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuWorld : DeveloperMenuBase
{

}
