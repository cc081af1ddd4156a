/*
 * Keeps two groups of objects in step with a conveyor belt's on state: while it is on, the first
 * group is active and the second inactive, and the reverse while it is off. The state is read once
 * in Awake, and after that the belt's change event drives it.
 */
using UnityEngine;

/// <summary>
/// Activates and deactivates game objects depending on whether the conveyor belt is on
/// </summary>
[RequireComponent(typeof(ConveyorBeltPlatform))]
public class ConveyorBeltActivateGameObject : MonoBehaviour
{
    [SerializeField] private GameObject[] onGameObjects;
    [SerializeField] private GameObject[] offGameObjects;

    private void Awake()
    {
        ConveyorBeltPlatform conveyorBeltPlatform = GetComponent<ConveyorBeltPlatform>();
        // Applies the current state before subscribing, so the objects are correct even if the
        // belt never changes.
        OnConveyorBeltOnChanged(conveyorBeltPlatform.IsOn());
        conveyorBeltPlatform.onConveyorBeltOnChanged += OnConveyorBeltOnChanged;
    }

    private void OnConveyorBeltOnChanged(bool bOn)
    {
        if (bOn)
        {
            for (int i = 0; i < this.onGameObjects.Length; i++)
            {
                // Empty array slots are skipped instead of throwing.
                if (this.onGameObjects[i])
                {
                    this.onGameObjects[i].SetActive(true);
                }
            }
            for (int i = 0; i < this.offGameObjects.Length; i++)
            {
                if (this.offGameObjects[i])
                {
                    this.offGameObjects[i].SetActive(false);
                }
            }
        }
        else
        {
            // The off branch mirrors the one above, with each group's active flag inverted.
            for (int i = 0; i < this.onGameObjects.Length; i++)
            {
                if (this.onGameObjects[i])
                {
                    this.onGameObjects[i].SetActive(false);
                }
            }
            for (int i = 0; i < this.offGameObjects.Length; i++)
            {
                if (this.offGameObjects[i])
                {
                    this.offGameObjects[i].SetActive(true);
                }
            }
        }
    }
}
