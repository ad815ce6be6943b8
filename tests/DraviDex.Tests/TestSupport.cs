using System;
using System.IO;
using DraviDex.Data;

namespace DraviDex.Tests
{
    internal static class TestSupport
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dravidex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A fresh database file initialized as the program does at start.</summary>
        public static string NewDatabase()
        {
            string path = Path.Combine(NewFolder(), "dravidex.db");
            SqliteBootstrapper.Initialize(path);
            return path;
        }
    }
}
