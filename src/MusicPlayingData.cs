/// <summary>
/// Queue entry pairing a requesting owner's handle with its music parameter data.
/// </summary>
public struct MusicPlayingData {
    public object handle;
    public MusicControllerParamData data;

    public MusicPlayingData(object handle, MusicControllerParamData data) {
        this.handle = handle;
        this.data = data;
    }
}
