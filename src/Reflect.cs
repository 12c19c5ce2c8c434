/*
 * Resolves types and members by name at runtime across every assembly loaded in the current
 * AppDomain. Callers get back a Type, FieldInfo, MethodInfo or getter delegate, or null when
 * nothing matches. Field, Getter and Method search public and non-public, instance and static
 * members. They go one declared level at a time from the given type up through its base types, so
 * the most derived declaration wins. Null is the failure signal for a missing type or member.
 */
using System;
using System.Reflection;

namespace ValheimanRaftBridge
{
    // No assembly reference to any of these plugins: members are probed on whatever is loaded,
    // so each perk degrades on its own if a member is missing from the installed version.
    internal static class Reflect
    {
        /// <summary>
        /// The combined flags reach private and static members as well as public instance ones.
        /// </summary>
        public const BindingFlags All = BindingFlags.Public
            | BindingFlags.NonPublic
            | BindingFlags.Instance
            | BindingFlags.Static;

        /// <summary>
        /// The first assembly in GetAssemblies order that knows the full name wins. With false as
        /// its second argument, GetType returns null for an absent name instead of throwing.
        /// </summary>
        public static Type FindType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try
                {
                    t = assembly.GetType(fullName, false);
                }
                catch (Exception)
                {
                    // an assembly that fails to load the type is skipped
                }
                if (t != null)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// This is a short-name fallback. Only assemblies whose name contains the hint, compared
        /// case-insensitively, are scanned. The first type whose Name matches exactly is returned,
        /// whatever its namespace.
        /// </summary>
        public static Type FindTypeByName(string name, string assemblyHint)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name.IndexOf(assemblyHint, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // A partial load still yields the types that did load. The ones that failed
                    // come back as null entries and are skipped below.
                    types = e.Types;
                }
                catch (Exception)
                {
                    // An assembly that cannot list its types at all is skipped.
                    continue;
                }
                foreach (Type type in types)
                {
                    if (type != null && type.Name == name)
                    {
                        return type;
                    }
                }
            }
            return null;
        }

        public static FieldInfo Field(Type type, string name)
        {
            // walk up the base types
            for (Type t = type; t != null; t = t.BaseType)
            {
                // DeclaredOnly limits each step to one level. That way a private field declared on
                // a base class is still found, which a single lookup on the derived type would
                // miss.
                FieldInfo f = t.GetField(name, All | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        // Getter for a field or a non-indexed property of that name, searched up the base types.
        public static Func<object, object> Getter(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                // At the same level, a field is preferred over a property of the same name.
                FieldInfo f = t.GetField(name, All | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    // The delegate captures the FieldInfo. Pass null as the target for a static
                    // field.
                    return o => f.GetValue(o);
                }
                PropertyInfo p = t.GetProperty(name, All | BindingFlags.DeclaredOnly);
                // Indexers are skipped because the delegate passes no index arguments.
                if (p != null && p.GetIndexParameters().Length == 0)
                {
                    // Passing true allows a non-public get accessor to be used.
                    MethodInfo g = p.GetGetMethod(true);
                    if (g != null)
                    {
                        return o => g.Invoke(o, null);
                    }
                }
            }
            return null;
        }

        public static MethodInfo Method(Type type, string name, params Type[] parameters)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                // Parameter types must match exactly. When none are passed, only a parameterless
                // overload matches.
                MethodInfo m = t.GetMethod(name, All | BindingFlags.DeclaredOnly, null, parameters, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        // First declared overload of the given name whose first parameter has the given type.
        public static MethodInfo MethodWithFirstParam(Type type, string name, Type firstParam)
        {
            // Unlike the helpers above, this scans only the given type's own methods, not its base
            // types. When several overloads match, the first one GetMethods returns wins.
            foreach (MethodInfo m in type.GetMethods(All | BindingFlags.DeclaredOnly))
            {
                if (m.Name != name)
                {
                    continue;
                }
                ParameterInfo[] p = m.GetParameters();
                if (p.Length > 0 && p[0].ParameterType == firstParam)
                {
                    return m;
                }
            }
            return null;
        }
    }
}
