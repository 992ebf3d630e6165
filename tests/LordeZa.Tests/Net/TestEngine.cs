using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LordeZa.Tests.Net
{
    // Sets the engine up as the player does and puts a class's static caches back to a first run.
    static class TestEngine
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string d = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "LordeZa.slnx"))) d = Path.GetDirectoryName(d);
            return d;
        }

        // Fresh engine with an empty temp folder for persistent data; streamingAssets defaults to src/StreamingAssets.
        public static string Start(string streamingAssets = null)
        {
            StandInEngine.Reset();
            string tmp = Directory.CreateTempSubdirectory("lordeza-t2").FullName;
            StandInEngine.Configure(streamingAssets ?? Path.Combine(Root, "src", "StreamingAssets"),
                Path.Combine(Root, "src", "Resources"), tmp);
            return tmp;
        }

        public static void SetStatic(Type t, string field, object value)
        {
            t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }
    }
}
