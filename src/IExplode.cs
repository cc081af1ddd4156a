/// <summary>
/// Receives an explosion described by an ExplodeData value.
/// </summary>
public interface IExplode
{
    void Explode(ExplodeData data);
}
