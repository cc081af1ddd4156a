// Stand-in for FMODUnity.Settings (the FMOD audio engine is not here): the integration's settings asset, holding the
// bank load type that is set on it.
using UnityEngine;

namespace FMODUnity
{
    public enum BankLoadType
    {
        None = 2
    }

    public class Settings : ScriptableObject
    {
        private static Settings instance;

        public BankLoadType BankLoadType;

        public static Settings Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = CreateInstance<Settings>();
                }
                return instance;
            }
        }
    }
}
