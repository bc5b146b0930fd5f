using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Capabilities published by every mod in the process, read by owner, name and version. Each
    /// mod carries its own copy of the kit, so the registry lives in AppDomain data and holds only
    /// plain delegates.
    /// </summary>
    public static class Shared
    {
        private const string Key = "renrimex.nativekit.shared";
        private static readonly object Gate = new();

        private static Dictionary<string, Func<object>> Registry() => InDomain<Dictionary<string, Func<object>>>(Key);

        /// <summary>The object every copy of the kit in the process shares under a key of AppDomain data.</summary>
        internal static T InDomain<T>(string key) where T : class, new()
        {
            lock (Gate)
            {
                if (AppDomain.CurrentDomain.GetData(key) is not T shared) AppDomain.CurrentDomain.SetData(key, shared = new T());
                return shared;
            }
        }

        private static string Id(string owner, string name, int version) => $"{owner}/{name}/{version}";

        /// <summary>A later publish under the same owner, name and version replaces the earlier.</summary>
        internal static void Publish(string owner, string name, int version, Func<object> read)
        {
            var r = Registry();
            lock (r) r[Id(owner, name, version)] = read;
        }

        /// <summary>False where nothing is published under that owner, name and version, or the value is not a T.</summary>
        public static bool TryRead<T>(string owner, string name, int version, out T value)
        {
            value = default;
            Func<object> read;
            var r = Registry();
            lock (r)
                if (!r.TryGetValue(Id(owner, name, version), out read)) return false;
            if (read() is not T t) return false;
            value = t;
            return true;
        }
    }
}
