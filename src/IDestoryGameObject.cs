/// <summary>
/// Lets an object be asked to destroy its own GameObject.
/// </summary>
public interface IDestoryGameObject
{
    void DestroyGameObject();
}
