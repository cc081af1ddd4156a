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

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            TableReference = tableReference;
            TableEntryReference = entryReference;
        }

        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }

        public bool IsEmpty => TableReference.ReferenceType == TableReference.Type.Empty || TableEntryReference.ReferenceType == TableEntryReference.Type.Empty;

        public string GetLocalizedString()
        {
            TableEntryReference entry = TableEntryReference;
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
        public enum Type { Empty, Guid, Name }

        public Type ReferenceType { get; private set; }
        public string TableCollectionName { get; private set; }

        public static implicit operator TableReference(string tableCollectionName) => new TableReference
        {
            ReferenceType = string.IsNullOrEmpty(tableCollectionName) ? Type.Empty : Type.Name,
            TableCollectionName = tableCollectionName,
        };
    }

    [Serializable]
    public partial struct TableEntryReference
    {
        public enum Type { Empty, Name, Id }

        public Type ReferenceType { get; private set; }
        public string Key { get; private set; }
        public long KeyId { get; private set; }

        public static implicit operator TableEntryReference(string key) => new TableEntryReference
        {
            ReferenceType = string.IsNullOrEmpty(key) ? Type.Empty : Type.Name,
            Key = key,
        };

        public static implicit operator TableEntryReference(long keyId) => new TableEntryReference
        {
            ReferenceType = keyId == 0 ? Type.Empty : Type.Id,
            KeyId = keyId,
        };
    }
}

namespace UnityEngine.Localization.PropertyVariants.TrackedProperties
{
    public interface ITrackedProperty
    {
    }
}
