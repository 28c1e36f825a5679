using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The services share process-wide state (core instances, local ports, the config manager).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jalvitix.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>Keeps every file the services write under a temporary LocalApplicationData.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            var dir = Path.Combine(Path.GetTempPath(), "jalvitix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }

        public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
