/*
 * Finds an already loaded assembly in the current app domain by its simple name.
 */
using System;
using System.Linq;
using System.Reflection;

namespace FirstPersonView
{
    internal static class Reflection
    {
        public static Assembly FindAssembly(string name)
        {
            // Returns null when none matches, or the first match when several share the name.
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        }
    }
}
