// Stand-in for the FMOD for Unity field attributes EventRef, ParamRef and BankRef (the FMOD audio engine is not here):
// markers on the string fields that name events, parameters and banks.
using System;

namespace FMODUnity
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EventRefAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ParamRefAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class BankRefAttribute : Attribute
    {
    }
}
