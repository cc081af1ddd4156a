/// <summary>
/// Pipe light colours stored in one byte: Off, Green and Red.
/// </summary>
public enum ScienceMachinePipeLight : byte
{
    Off,
    Green,
    Red,
}
