/// <summary>
/// Save data lifecycle: set defaults, prepare before saving, fix up after loading, and validate.
/// </summary>
public interface ISaveGame
{
    void Default();
    void PreSave();
    void PostLoad();
    bool IsValid();
}
