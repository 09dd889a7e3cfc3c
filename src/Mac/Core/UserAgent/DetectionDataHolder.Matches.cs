/*
 * Nested types that hold parsed detection rules. Each DetectionEntry names a product and carries
 * NameMatch and PathMatch rules, each with a pattern and a MatchCategory that are fixed at
 * construction.
 */
using System.Collections.Generic;

namespace BelvoVik.Tac.ClientServices.Mac.Core.UserAgent
{
    internal partial class DetectionDataHolder
    {
        public abstract class BaseMatch
        {
            public BaseMatch(string pattern, MatchCategory category)
            {
                Pattern = pattern;
                Category = category;
            }

            public string Pattern { get; private set; }
            public MatchCategory Category { get; private set; }
        }

        public class NameMatch : BaseMatch
        {
            public NameMatch(string pattern, MatchCategory category) 
                : base(pattern, category)
            {
            }
        }

        public class PathMatch : BaseMatch
        {
            public PathMatch(string pattern, MatchCategory category) 
                : base(pattern, category)
            {
            }
        }

        public class DetectionEntry
        {
            public string Name;
            /// <summary>
            /// ParseFromXml puts every NameMatch and every non-root PathMatch here; root PathMatch
            /// rules go to RootProcessMatch.
            /// </summary>
            public readonly List<BaseMatch> ProcessMatch = new List<BaseMatch>();
            public readonly List<BaseMatch> RootProcessMatch = new List<BaseMatch>();
            public bool IsAntivirus;
        }

        /// <summary>
        /// Parsed from the category text ignoring case, so "enable" gives Enable.
        /// </summary>
        public enum MatchCategory
        {
            None,
            Enable,
            Presence,
            Generic
        }
    }
}
