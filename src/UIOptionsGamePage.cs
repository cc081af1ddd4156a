/*
 * Builds the game options page from the saved options data. If there is no options data, no rows
 * are created. The current values only seed each row. Each row's callback runs when the page
 * applies and looks up the options data again at that moment. That way it writes into whatever
 * object the save manager holds then, and it skips the write if that is null.
 */
using UnityEngine;

/// <summary>
/// For Game options
/// </summary>
public class UIOptionsGamePage : UIOptionsPage
{
    protected override void CreateOptionsPage_Internal(Rewired.Player player)
    {
        var optionsData = SaveGameManager.Instance.GetOptionsData();
        if (optionsData != null)
        {
            // Bool rows show OFF at index 0 and ON at index 1, and the index is turned back into a
            // bool before it reaches this callback.
            CreateOptionBool("Show Drone Camera", optionsData.bShowDroneCam, (x) =>
            {
                var optionsData = SaveGameManager.Instance.GetOptionsData();
                if (optionsData != null)
                {
                    optionsData.bShowDroneCam = x;
                }
            });

            CreateOptionBool("Show Pet Names", optionsData.bShowPetNames, (x) =>
            {
                var optionsData = SaveGameManager.Instance.GetOptionsData();
                if (optionsData != null)
                {
                    optionsData.bShowPetNames = x;
                }
            });

            CreateOptionBool("Show Player Names", optionsData.bShowPlayerNames, (x) =>
            {
                var optionsData = SaveGameManager.Instance.GetOptionsData();
                if (optionsData != null)
                {
                    optionsData.bShowPlayerNames = x;
                }
            });

            CreateOptionBool("Show Input Hints", optionsData.bShowInputHints, (x) =>
            {
                var optionsData = SaveGameManager.Instance.GetOptionsData();
                if (optionsData != null)
                {
                    optionsData.bShowInputHints = x;
                }
            });

            // Enum rows list the enum's names, and the callback receives the enum value at the
            // chosen index, so a saved value always comes back as a real member of the enum.
            CreateEnumOption("Splitscreen Mode", optionsData.splitScreenMode, (x) =>
            {
                var optionsData = SaveGameManager.Instance.GetOptionsData();
                if (optionsData != null)
                {
                    optionsData.splitScreenMode = x;
                }
            });

            // Same pattern as the splitscreen row: the enum value chosen at apply time is stored
            // on the options data fetched then.
            CreateEnumOption("Physics Precision Mode", optionsData.physicsPrecision, (x) =>
            {
                var optionsData = SaveGameManager.Instance.GetOptionsData();
                if (optionsData != null)
                {
                    optionsData.physicsPrecision = x;
                }
            });
        }
    }
}
