// Stand-in for the Dec library (not served by NuGet): the Dec base class and one registry of decs
// by name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dec
{
    /// <summary>A named data object.</summary>
    public class Dec
    {
        public string DecName;

        /// <summary>Runs once every dec is loaded and its references resolved.</summary>
        public virtual void PostLoad(Action<string> reporter) { }

        public override string ToString() => DecName;
    }

    /// <summary>The registry of every loaded dec, by name.</summary>
    public static class Database
    {
        private static readonly Dictionary<string, Dec> ByName = new(StringComparer.Ordinal);

        public static T Create<T>(string decName) where T : Dec, new()
        {
            if (ByName.ContainsKey(decName)) return null;
            var dec = new T { DecName = decName };
            ByName[decName] = dec;
            return dec;
        }

        internal static void Add(Dec dec) => ByName[dec.DecName] = dec;

        public static Dec Get(string decName) =>
            decName != null && ByName.TryGetValue(decName, out var dec) ? dec : null;

        public static IEnumerable<Dec> All => ByName.Values;

        public static void Clear() => ByName.Clear();
    }

    /// <summary>The decs of one type.</summary>
    public static class Database<T> where T : Dec
    {
        public static T Get(string decName) => Database.Get(decName) as T;

        public static IEnumerable<T> List => Database.All.OfType<T>();
    }
}
