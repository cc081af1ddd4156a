/*
 * Plays particle effects while an assigned elevator moves. It uses the component's enabled flag as
 * the moving state, so repeated reports of the same state do nothing.
 */
using UnityEngine;

public class ElevatorParticle : MonoBehaviour
{
    [SerializeField] private Elevator elevator;
    [SerializeField] private BaseParticleInstance[] particleInstances;

    private void Start()
    {
        if (elevator)
        {
            elevator.onMovingChanged += OnElevatorMovingChanged;
            OnElevatorMovingChanged(elevator.IsMoving());
        }
    }

    private void OnDestroy()
    {
        if (particleInstances != null)
        {
            for (int i = 0; i < particleInstances.Length; i++)
            {
                // On destroy, every instance is stopped and pushed regardless of the elevator's
                // state.
                particleInstances[i].SetPlaying(false);
                particleInstances[i].Push();
            }
        }
    }

    private void OnElevatorMovingChanged(bool bMoving)
    {
        if (enabled == bMoving)
            return;

        enabled = bMoving;

        if (particleInstances != null)
        {
            for (int i = 0; i < particleInstances.Length; i++)
            {
                particleInstances[i].SetPlaying(bMoving);
                if (bMoving == false)
                {
                    // Push follows only a stop, not a start.
                    particleInstances[i].Push();
                }
            }
        }
    }
}
