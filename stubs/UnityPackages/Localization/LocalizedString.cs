// Stand-in for UnityEngine.Localization (Localization package): a LocalizedString names a table and an entry; no string
// table is loaded here, so it gives the entry's key (formatted with the arguments when it has placeholders).
using System;
using UnityEngine;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    [Serializable]
    public partial class LocalizedString
    {
        public LocalizedString()
        {
        }

        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }

        public bool IsEmpty => TableReference.ReferenceType == TableReference.Type.Empty || TableEntryReference.ReferenceType == TableEntryReference.Type.Empty;

        public string GetLocalizedString()
        {
            TableEntryReference entry = TableEntryReference;
            // Any reference not by name gives its KeyId as text, with no table lookup, where Unity
            // returns the entry's translation for the selected locale.
            return entry.ReferenceType == TableEntryReference.Type.Name ? entry.Key : entry.KeyId.ToString();
        }

        public string GetLocalizedString(params object[] arguments)
        {
            string key = GetLocalizedString();
            if (arguments == null || arguments.Length == 0)
            {
                return key;
            }
            try
            {
                return string.Format(key, arguments);
            }
            catch (FormatException)
            {
                return key;
            }
        }
    }
}

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public partial struct TableReference
    {
        public enum Type { Empty }

        public Type ReferenceType { get; private set; }
    }

    [Serializable]
    public partial struct TableEntryReference
    {
        public enum Type { Empty, Name }

        public Type ReferenceType { get; private set; }
        public string Key { get; private set; }
        public long KeyId { get; private set; }
    }
}
