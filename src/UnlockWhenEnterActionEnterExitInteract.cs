/*
 * Grants rewards to a player who enters the sibling ActionEnterExitInteract and carries those
 * rewards over when the world object is replaced. OnReplacement finds or adds this component on
 * the replacement and appends this component's rewards to any it already has. Rewards are granted
 * only on the server, with one call per non-null entry.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class UnlockWhenEnterActionEnterExitInteract : MonoBehaviour
{
    [SerializeField]
    private RewardData[] rewards;

    private void Awake()
    {
        ActionEnterExitInteract actionInteract = GetComponent<ActionEnterExitInteract>();
        if (actionInteract)
        {
            actionInteract.onPlayerEntered += OnPlayerEntered;
        }

        WorldDynamicObject dynamicObject = GetComponent<WorldDynamicObject>();
        if (dynamicObject)
        {
            dynamicObject.onReplacement += OnReplacement;
        }
    }

    private void OnReplacement(HawkNetworking.HawkNetworkObject replacementObject)
    {
        UnlockWhenEnterActionEnterExitInteract replacementInteract = replacementObject.GetNetworkBehaviour().gameObject.GetOrAddComponent<UnlockWhenEnterActionEnterExitInteract>();
        if (replacementInteract)
        {
            if (replacementInteract.rewards == null)
            {
                // The replacement shares this same array reference rather than a copy.
                replacementInteract.rewards = rewards;
            }
            else
            {
                if (rewards != null)
                {
                    int oldLength = replacementInteract.rewards.Length;
                    // For example, 2 existing plus 3 here gives 5, with these three at indices 2
                    // to 4.
                    Array.Resize(ref replacementInteract.rewards, replacementInteract.rewards.Length + rewards.Length);
                    for (int i = 0; i < rewards.Length; i++)
                    {
                        replacementInteract.rewards[oldLength + i] = rewards[i];
                    }
                }
            }
        }
    }

    private void OnPlayerEntered(PlayerController playerController)
    {
        if (playerController.networkObject.IsServer())
        {
            foreach (RewardData reward in rewards)
            {
                if (reward != null)
                {
                    // Each reward receives a one-element array holding the entering controller.
                    reward.Reward(new[] { playerController });
                }
            }
        }
    }
}
