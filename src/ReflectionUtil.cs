using System;
using System.Reflection;
using UnityEngine;

namespace RealShipIcons
{
    internal static class ReflectionUtil
    {
        /// <summary>
        /// FindType searches only the assembly that defines Vessel.
        /// </summary>
        static readonly Assembly GameAssembly = typeof(Vessel).Assembly;
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;

        // Read a field or property off a target by name, public or not.
        // Returns fallback if the target, the member, or its value is missing.
        public static T GetMember<T>(object target, string name, T fallback = default(T))
        {
            if (target == null) return fallback;
            var t = target.GetType();
            try
            {
                // A field wins over a property of the same name. A value that is null or not a T
                // falls through to the property, then to fallback.
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    object v = f.GetValue(target);
                    if (v is T) return (T)v;
                }
                var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null && p.CanRead && p.GetIndexParameters().Length == 0)
                {
                    object v = p.GetValue(target, null);
                    if (v is T) return (T)v;
                }
            }
            catch (Exception) { }
            return fallback;
        }

        // Find a type in the game's assembly by namespace-qualified name.
        public static Type FindType(string fullName)
        {
            // throwOnError false: an unknown name gives null, not an exception.
            return GameAssembly.GetType(fullName, false);
        }

        // Find the first field or property on the target object (walking the
        // inheritance chain) that actually holds a value of type T, so the
        // member is found by its runtime type rather than by a particular name.
        public static T FindMember<T>(object target) where T : class
        {
            if (target == null) return null;
            Type t = target.GetType();
            // Each level is scanned declared-only, most derived class first; the first non-null
            // match wins, in the order reflection lists members. Throwing property getters are
            // skipped; field reads are not guarded.
            while (t != null && t != typeof(object))
            {
                foreach (FieldInfo fi in t.GetFields(Declared))
                {
                    if (typeof(T).IsAssignableFrom(fi.FieldType) == false) continue;
                    T v = fi.GetValue(target) as T;
                    if (v != null) return v;
                }
                foreach (PropertyInfo pi in t.GetProperties(Declared))
                {
                    if (!pi.CanRead || pi.GetIndexParameters().Length != 0) continue;
                    if (typeof(T).IsAssignableFrom(pi.PropertyType) == false) continue;
                    try
                    {
                        T v = pi.GetValue(target, null) as T;
                        if (v != null) return v;
                    }
                    catch (Exception) { }
                }
                t = t.BaseType;
            }
            return null;
        }

        // Get the GameObject behind a Unity wrapper object (MapObject,
        // MapNode, or whatever KSP names the type). Works for Component,
        // GameObject, and custom wrappers.
        public static GameObject GetGameObject(object o)
        {
            if (o == null) return null;
            // Unity's == treats a destroyed Component as null, so the first check fails and the
            // next line returns null instead of searching it by reflection.
            if (o is Component c && c != null) return c.gameObject;
            if (o is Component) return null;
            if (o is GameObject g && g != null) return g;
            g = FindMember<GameObject>(o);
            if (g != null) return g;
            var comp = FindMember<Component>(o);
            return comp != null ? comp.gameObject : null;
        }
    }
}
