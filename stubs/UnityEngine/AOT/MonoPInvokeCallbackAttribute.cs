// Stand-in for AOT.MonoPInvokeCallbackAttribute: marks methods handed to native code as callbacks; a marker only here.
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
