using System;
using System.IO;
using Xunit;

// The licence session lives in the user's local application data, which these tests point at a
// fresh folder each (XDG_DATA_HOME under Mono), so they can't run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SheetBatch.Tests
{
    public abstract class IsolatedTest
    {
        protected IsolatedTest()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        }

        protected static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "sheetbatch-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
