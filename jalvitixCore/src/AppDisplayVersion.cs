/*
 * Builds a short display version: the informational version with any '+' build suffix cut off,
 * else the three-part assembly version, else 0.0.0.
 */
using System;
using System.Reflection;

namespace jalvitix.Core
{
    public static class AppDisplayVersion
    {
        public static string Get()
        {
            Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // For "1.4.2+abc", plus is 5 and core is "1.4.2"; a '+' at index 0 keeps the whole
                // string.
                int plus = info.IndexOf('+');
                string core = (plus > 0 ? info.Substring(0, plus) : info).Trim();
                if (core.Length > 0)
                    return core;
            }

            Version? sem = asm.GetName().Version;
            return sem?.ToString(3) ?? "0.0.0";
        }
    }
}
