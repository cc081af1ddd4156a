// Stand-in for the maker's callback lists HawkAction and HawkFuncBool (global namespace; the shared list lives in
// namespace Hawk): callbacks are called in the order added; HawkFuncBool is true when every callback is (and when
// there are none).
using System;
using System.Collections.Generic;

namespace Hawk
{
    public abstract class HawkCallbackList<TDelegate> where TDelegate : Delegate
    {
        protected readonly List<TDelegate> callbacks = new List<TDelegate>();

        public void AddCallback(TDelegate callback)
        {
            if (callback != null)
            {
                callbacks.Add(callback);
            }
        }

        public bool RemoveCallback(TDelegate callback) => callbacks.Remove(callback);

        public bool HasCallbacks() => callbacks.Count > 0;

        public void Clear() => callbacks.Clear();

        /// <summary>A copy, so a callback may add or remove callbacks while the list is being called.</summary>
        protected TDelegate[] Snapshot() => callbacks.ToArray();
    }
}

public class HawkAction : Hawk.HawkCallbackList<Action>
{
    public void Invoke()
    {
        foreach (Action callback in Snapshot())
        {
            callback();
        }
    }
}

public class HawkAction<T> : Hawk.HawkCallbackList<Action<T>>
{
    public void Invoke(T arg)
    {
        foreach (Action<T> callback in Snapshot())
        {
            callback(arg);
        }
    }

    public void Invoke(ref T arg) => Invoke(arg);
}

public class HawkAction<T1, T2, T3> : Hawk.HawkCallbackList<Action<T1, T2, T3>>
{
    public void Invoke(T1 arg1, T2 arg2, T3 arg3)
    {
        foreach (Action<T1, T2, T3> callback in Snapshot())
        {
            callback(arg1, arg2, arg3);
        }
    }

    public void Invoke(ref T1 arg1, ref T2 arg2, ref T3 arg3) => Invoke(arg1, arg2, arg3);
}

public class HawkFuncBool : Hawk.HawkCallbackList<Func<bool>>
{
    public bool Invoke()
    {
        foreach (Func<bool> callback in Snapshot())
        {
            if (!callback())
            {
                return false;
            }
        }
        return true;
    }
}

public class HawkFuncBool<T> : Hawk.HawkCallbackList<Func<T, bool>>
{
    public bool Invoke(T arg)
    {
        foreach (Func<T, bool> callback in Snapshot())
        {
            if (!callback(arg))
            {
                return false;
            }
        }
        return true;
    }
}

public class HawkFuncBool<T1, T2> : Hawk.HawkCallbackList<Func<T1, T2, bool>>
{
    public bool Invoke(T1 arg1, T2 arg2)
    {
        foreach (Func<T1, T2, bool> callback in Snapshot())
        {
            if (!callback(arg1, arg2))
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>Shows a field greyed out in the inspector; no effect here.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class HawkReadOnlyAttribute : Attribute
{
}
