using System;
using System.IO;
using Xunit;

// CommonDirectories.TmDeveloperData is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.TMAdapters.Standard.Tests
{
    /// <summary>A fresh temporary folder, removed at the end of the test.</summary>
    public sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            // A dashless Guid makes each folder name unique, so leftovers from earlier runs never
            // clash.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tma-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose()
        {
            // IO errors during cleanup are swallowed so they cannot fail a test that already
            // passed.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
