/*
 * An empty public class whose only feature is deriving from DeveloperMenuBase.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuMission : DeveloperMenuBase
{
}
