/*
 * String-keyed dictionary where keys that differ only in letter case, compared ordinally, count as
 * one key.
 */
using System;
using System.Collections.Generic;

namespace BelvoVik.Tac.ClientServices.Mac.Core
{
    class CaseInsensitiveDictionary<V> : Dictionary<string, V>
    {
        public CaseInsensitiveDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
