/// <summary>
/// Data for a counter prompt: a runtime record pairing display data with current and out-of counts,
/// and serializable display data holding a sprite and FMOD event paths for the in and out sounds.
/// </summary>
internal class GameplayCounterPrompt
{
    public GameplayCounterPromptDisplayData displayData;
    public int current;
    public int outof;
}
[System.Serializable]
public class GameplayCounterPromptDisplayData
{
    public UnityEngine.Sprite sprite;
    [FMODUnity.EventRef]
    public string inSound = "event:/UI/UI_Counter_Generic_In";
    [FMODUnity.EventRef]
    public string outSound = "event:/UI/UI_Counter_Generic_Out";
}
