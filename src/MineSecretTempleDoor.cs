/*
 * Opens a stone doorway once both the temple and cave keyholes hold keys and closes it when either
 * key is removed. The first opening spawns the secret room prefab. On every key change, each
 * keyhole's glyph shows the lit material while its key is attached.
 */
using UnityEngine;
using UnityEngine.Events;

public class MineSecretTempleDoor : MonoBehaviour
{
    [SerializeField]
    private PuzzleKeyHole templeKeyHole;

    [SerializeField]
    private PuzzleKeyHole caveKeyHole;

    [SerializeField]
    private StoneDoorway stoneDoorway;

    [SerializeField]
    private MineSecretRoom secretRoomPrefab;

    [SerializeField]
    private MeshRenderer glyphRenderer_Temple;

    [SerializeField]
    private MeshRenderer glyphRenderer_Cave;

    /// <summary>
    /// Material for the glyph when its key is absent; glyphLitMaterial is used while attached.
    /// </summary>
    [SerializeField]
    private Material glypthUnlitMaterial;

    [SerializeField]
    private Material glyphLitMaterial;

    /// <summary>
    /// Keeps the secret room to a single spawn, however often the door opens and closes.
    /// </summary>
    private bool bSpawnedPrefab;

    private void Awake()
    {
        if (templeKeyHole)
        {
            templeKeyHole.onKeyAttached.AddListener(OnKeyChanged);
            templeKeyHole.onKeyDeattached.AddListener(OnKeyChanged);
        }
        if (caveKeyHole)
        {
            caveKeyHole.onKeyAttached.AddListener(OnKeyChanged);
            caveKeyHole.onKeyDeattached.AddListener(OnKeyChanged);
        }
    }

    /// <summary>
    /// Attach and detach both call here, and the state is recomputed from the keyholes each time.
    /// An unassigned keyhole is not counted as missing, but its glyph still shows unlit because its
    /// flag stays false.
    /// </summary>
    private void OnKeyChanged()
    {
        bool bKeyMissing = false;
        bool bTempleKeyAttached = false;
        bool bCaveKeyAttached = false;
        if (templeKeyHole)
        {
            bTempleKeyAttached = templeKeyHole.IsKeyAttached();
            bKeyMissing |= !bTempleKeyAttached;
        }
        if (caveKeyHole)
        {
            bCaveKeyAttached = caveKeyHole.IsKeyAttached();
            bKeyMissing |= !bCaveKeyAttached;
        }
        if (!bKeyMissing)
        {
            OnSuccess();
        }
        else
        {
            OnFailure();
        }
        if (glyphRenderer_Temple)
        {
            // sharedMaterial swaps the material asset itself rather than a per-renderer copy.
            glyphRenderer_Temple.sharedMaterial = (bTempleKeyAttached ? glyphLitMaterial : glypthUnlitMaterial);
        }
        if (glyphRenderer_Cave)
        {
            glyphRenderer_Cave.sharedMaterial = (bCaveKeyAttached ? glyphLitMaterial : glypthUnlitMaterial);
        }
    }

    private void OnSuccess()
    {
        if (stoneDoorway)
        {
            stoneDoorway.SetDoorOpen(bDoorOpen: true);
        }
        if (!bSpawnedPrefab)
        {
            bSpawnedPrefab = true;
            if (secretRoomPrefab)
            {
                NetworkPrefab.SpawnNetworkPrefab(secretRoomPrefab.gameObject);
            }
        }
    }

    private void OnFailure()
    {
        if (stoneDoorway)
        {
            stoneDoorway.SetDoorOpen(bDoorOpen: false);
        }
    }
}
