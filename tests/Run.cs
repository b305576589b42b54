using System;
using System.IO;
using Example;
using ICities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A run of the start in a folder of its own: its saved preferences and settings start empty.
    public sealed class Run : IDisposable
    {
        public readonly Host host;
        public readonly StringWriter output = new StringWriter();
        public readonly string folder;
        readonly string previous = Directory.GetCurrentDirectory();

        public Run(string folder = null, LoadMode mode = LoadMode.NewGame)
        {
            this.folder = folder ?? Directory.CreateTempSubdirectory("addons").FullName;
            Directory.SetCurrentDirectory(this.folder);
            host = new Host(output);
            host.LoadMods();
            host.LoadLevel(mode);
        }

        public string Lines(params string[] lines)
        {
            foreach (string line in lines) host.Line(line);
            return host.ScreenText();
        }

        bool unloaded;

        public string Unload()
        {
            unloaded = true;
            host.Unload();
            return host.ScreenText();
        }

        // A run left loaded is unloaded, so that no redirect outlives it.
        public void Dispose()
        {
            if (!unloaded) Unload();
            Directory.SetCurrentDirectory(previous);
        }
    }
}
