/*
 * Gets and sets an object's FenceBatcher, exposes its GameObject, and reports whether it is
 * batchable.
 */
using UnityEngine;

public interface IFenceBatchable
{
    FenceBatcher GetFenceBatcher();
    void SetFenceBatcher(FenceBatcher fenceBatcher);

    GameObject GetGameObject();
    bool IsFenceBatchable();
}
