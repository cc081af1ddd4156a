/*
 * Marker component: PuzzleBeam uses its transform position and forward axis as the beam origin and
 * first direction.
 */
using UnityEngine;

public class PuzzleBeamStart : MonoBehaviour
{

};
