/*
 * Thin wrappers over Unity's Debug log calls that put the mod's tag in front of every message.
 * Debug messages print only while Verbose is set.
 */
using UnityEngine;

namespace RealShipIcons
{
    internal static class Log
    {
        private const string Prefix = "[RealShipIcons] ";

        // Verbose debug output. Off by default.
        public static bool Verbose;

        public static void Info(string msg) { Debug.Log(Prefix + msg); }
        public static void Warn(string msg) { Debug.LogWarning(Prefix + msg); }
        public static void Error(string msg) { Debug.LogError(Prefix + msg); }
        public static void Dbg(string msg) { if (Verbose) Debug.Log(Prefix + "(debug) " + msg); }
    }
}
