// Shared by the tests: a host session on the demo save with the plug-in's static state put back
// as it was when the tests started. The plug-in keeps static state, so the tests run one after
// another.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RealShipIcons.Tests
{
    internal static class Support
    {
        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // The plug-in's classes that keep static state.
        private static readonly Type[] Stateful = {
            typeof(Settings), typeof(Log), typeof(IconCache), typeof(ViewOverrides), typeof(VesselMarks),
            typeof(SnapshotBackfill), typeof(VesselCapturer), typeof(IconSwapper), typeof(IconMenu)
        };
        private static readonly List<KeyValuePair<FieldInfo, object>> Start = new List<KeyValuePair<FieldInfo, object>>();

        // Taken when the test assembly loads, before any test changes a thing.
        [ModuleInitializer]
        internal static void TakeStart()
        {
            foreach (Type t in Stateful)
                foreach (FieldInfo f in t.GetFields(Statics))
                {
                    if (f.IsLiteral) continue;
                    object v = f.GetValue(null);
                    if (v is Array a) v = a.Clone();
                    else if (v is IDictionary d) { var copy = new List<DictionaryEntry>(); foreach (DictionaryEntry e in d) copy.Add(e); v = copy; }
                    else if (v is IEnumerable e2 && !(v is string)) { var copy = new List<object>(); foreach (object o in e2) copy.Add(o); v = copy; }
                    Start.Add(new KeyValuePair<FieldInfo, object>(f, v));
                }
        }

        // Every static of the stateful classes as it was at the start: settings not yet loaded,
        // no save seen by the stores.
        public static void ResetStatics()
        {
            foreach (KeyValuePair<FieldInfo, object> kv in Start)
            {
                FieldInfo f = kv.Key;
                object now = f.GetValue(null);
                if (now is Array a) Array.Copy((Array)kv.Value, a, a.Length);
                else if (now is IDictionary d)
                {
                    d.Clear();
                    foreach (DictionaryEntry e in (List<DictionaryEntry>)kv.Value) d[e.Key] = e.Value;
                }
                else if (kv.Value is List<object> items && !(now is string))
                {
                    now.GetType().GetMethod("Clear").Invoke(now, null);
                    MethodInfo add = now.GetType().GetMethod("Add");
                    foreach (object o in items) add.Invoke(now, new[] { o });
                }
                else if (!f.IsInitOnly) f.SetValue(null, kv.Value);
            }
            Input.mousePosition = Vector3.zero;
        }

        public static string RepoRoot
        {
            get { return Program.FindRepo(); }
        }

        // A session on a fresh install folder; its output is kept in Out.
        public static Session NewSession(StringWriter output = null)
        {
            ResetStatics();
            Session s = new Session(RepoRoot);
            s.Out = output ?? new StringWriter();
            return s;
        }

        // The add-on of that type the host created for the scene.
        public static T Addon<T>() where T : Component
        {
            FieldInfo live = typeof(GameObject).GetField("Live", Statics);
            foreach (GameObject g in (List<GameObject>)live.GetValue(null))
                if (g.GetComponent<T>() != null) return g.GetComponent<T>();
            return null;
        }

        // A private member of the plug-in, read or called by name.
        public static object Call(Type t, object target, string name, params object[] args)
        {
            MethodInfo m = t.GetMethod(name, BindingFlags.Instance | Statics);
            return m.Invoke(target, args);
        }
    }
}
