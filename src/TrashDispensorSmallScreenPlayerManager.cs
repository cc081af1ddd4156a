/*
 * Feeds the small TV screens once per second in the trash dispenser mode. Each player other than
 * the trashman gets the next screen in player-list order, showing that player character's render
 * texture. Screens are found once among this object's children in Awake.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class TrashDispensorSmallScreenPlayerManager : MonoBehaviour
{
    private void Awake()
    {
        smallScreens = GetComponentsInChildren<TrashDispensorSmallScreen>();
    }

    private void Update()
    {
        var delta = Time.time - time;
        // Throttles updates to once per second rather than every frame.
        if (delta >= UpdateInterval)
        {
            time = Time.time;
            UpdateScreens();
        }
    }

    private void UpdateScreens()
    {
        // Does nothing unless the current game state is the trash dispenser one.
        if (UnitySingleton<BaseGameState>.Instance is TrashDispensorGameState gameState)
        {
            var players = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
            int index = 0;
            for (int i = 0; i < players.Count; ++i)
            {
                var player = players[i];
                if (!player)
                {
                    continue;
                }
                if (player == gameState.GetTrashmanPlayerController())
                {
                    continue;
                }
                // The slot index advances before the character and texture checks. With players A
                // as trashman, B and C, B gets screen 0 and C gets screen 1, even if B has no
                // character yet.
                var screen = GetSmallScreen(index++);
                if (!screen)
                {
                    continue;
                }
                var playerCharacter = player.GetPlayerCharacter();
                if (!playerCharacter)
                {
                    continue;
                }
                var renderTexture = playerCharacter.GetPlayerRenderTextureCamera();
                if (!renderTexture)
                {
                    continue;
                }
                screen.SetTexture(renderTexture.GetRenderTexture());
            }
        }
    }

    public TrashDispensorSmallScreen GetSmallScreen(int index)
    {
        // Out-of-range indices return null, so players beyond the number of screens are skipped.
        if (index < 0 || index >= smallScreens.Length)
        {
            return null;
        }
        return smallScreens[index];
    }

    private TrashDispensorSmallScreen[] smallScreens;
    private const float UpdateInterval = 1.0f;
    private float time = 0;
}
