/// <summary>
/// Reports whether something may currently be spawned.
/// </summary>
public interface ISpawnable
{
    bool IsSpawnable();
}
