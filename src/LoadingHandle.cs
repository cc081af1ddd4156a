/*
 * Holds one loading-screen request: the caller's handle, an optional done check and whether
 * loading music may play. UILoadingCanvas polls Invoke until it returns true.
 */
using System;
using UnityEngine;

public class LoadingHandle
{
    private object handle = null;
    private Func<bool> loadFunc;
    private bool bMusic = false;
    public LoadingHandle(object handle, Func<bool> loadFunc = null, bool bMusic = true)
    {
        this.handle = handle;
        this.loadFunc = loadFunc;
        this.bMusic = bMusic;
    }

    public bool Invoke()
    {
        // The cast brings in Unity's equality, so a destroyed handle object also counts as done;
        // IsValid compares plainly.
        if ((UnityEngine.Object)handle == null)
        {
            return true;
        }

        if (loadFunc == null)
        {
            return false;
        }

        return loadFunc();
    }

    public bool IsValid()
    {
        return handle != null;
    }

    public bool IsHandle(object handle)
    {
        return this.handle == handle;
    }

    public bool IsMusicAllowed()
    {
        return bMusic;
    }
}
