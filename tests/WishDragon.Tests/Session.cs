using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WishDragon.Tests
{
    // One game and one loaded plug-in for the whole run, as in the host example: the engine, Harmony's
    // patches and the plug-in's statics are global. Each test starts from a fresh offline level.
    internal static class Session
    {
        private static readonly StringWriter Out = new StringWriter();
        private static bool _started;

        internal static string ConfigFile => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "Beltevo.WishDragon.cfg");
        internal static string StartLog { get; private set; }

        internal static void Start()
        {
            if (_started) return;
            _started = true;
            var dir = Path.Combine(Path.GetTempPath(), "wishdragon-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            Console.SetOut(Out);
            Host.Start();
            StartLog = Take();
        }

        internal static string Run(params string[] commands)
        {
            Start();
            foreach (var command in commands) Host.Run(command);
            return Take();
        }

        private static string Take()
        {
            var text = Out.ToString();
            Out.GetStringBuilder().Clear();
            return text;
        }
    }
}
