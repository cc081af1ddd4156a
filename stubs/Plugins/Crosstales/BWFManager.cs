// Stand-in for Crosstales Bad Word Filter's BWFManager (the plug-in is not here). The filtering is real: whole words
// from the lists it holds are found and replaced with '*' (case-insensitive). It ships no word list: lists are added
// by source name with AddBadWords. Only the bad-word manager has lists; the domain, capitalization and punctuation
// managers have no rules here and find nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Crosstales.BWF.Model.Enum;
using Crosstales.Common.Util;

namespace Crosstales.BWF
{
    public class BWFManager : Singleton<BWFManager>
    {
        private readonly Dictionary<string, HashSet<string>> sources = new Dictionary<string, HashSet<string>>();

        public bool isReady { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            isReady = true;
        }

        public void AddBadWords(string source, params string[] words)
        {
            if (!sources.TryGetValue(source, out HashSet<string> list))
            {
                list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                sources.Add(source, list);
            }
            foreach (string word in words)
            {
                if (!string.IsNullOrWhiteSpace(word))
                {
                    list.Add(word.Trim());
                }
            }
        }

        public bool Contains(string text, ManagerMask mask = ManagerMask.All, params string[] sources)
        {
            Regex regex = BadWordRegex(mask, sources);
            return regex != null && !string.IsNullOrEmpty(text) && regex.IsMatch(text);
        }

        public string ReplaceAll(string text, ManagerMask mask = ManagerMask.All, params string[] sources)
        {
            Regex regex = BadWordRegex(mask, sources);
            if (regex == null || string.IsNullOrEmpty(text))
            {
                return text;
            }
            return regex.Replace(text, x => new string('*', x.Value.Length));
        }

        // One pattern for the words of the named sources (all sources when none is named), or null when there are none.
        private Regex BadWordRegex(ManagerMask mask, string[] sourceNames)
        {
            if ((mask & ManagerMask.BadWord) == 0)
            {
                return null;
            }
            IEnumerable<string> words = (sourceNames == null || sourceNames.Length == 0)
                ? this.sources.Values.SelectMany(x => x)
                : sourceNames.Where(this.sources.ContainsKey).SelectMany(x => this.sources[x]);
            string[] escaped = words.OrderByDescending(x => x.Length).Select(Regex.Escape).Distinct().ToArray();
            if (escaped.Length == 0)
            {
                return null;
            }
            return new Regex(@"(?<!\w)(" + string.Join("|", escaped) + @")(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}

namespace Crosstales.BWF.Model.Enum
{
    [Flags]
    public enum ManagerMask
    {
        BadWord = 1,
        Domain = 2,
        Capitalization = 4,
        Punctuation = 8,
        All = BadWord | Domain | Capitalization | Punctuation
    }
}

namespace Crosstales.BWF.Util
{
    // The game imports this namespace but uses none of its types; this marker makes it exist.
    internal static class NamespaceMarker
    {
    }
}
