/*
 * Base for objects that live inside an arcade game: it keeps the owning game and a 2D position,
 * and subclasses supply the per-frame Update and Render steps.
 */
using UnityEngine;

public abstract class ArcadeMachineEntity
{
    protected ArcadeMachineGame game;
    protected Vector2 position;

    public ArcadeMachineEntity(ArcadeMachineGame game,  Vector2 position)
    {
        this.game = game;
        this.position = position;
    }

    public Vector2 GetPosition()
    {
        return position;
    }

    public abstract void Update(float deltaTime);
    public abstract void Render(float deltaTime);
}
