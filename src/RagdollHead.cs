/*
 * Empty marker component for a ragdoll head, limited to one per GameObject.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RagdollHead : MonoBehaviour {}
