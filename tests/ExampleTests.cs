using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace JinxIt.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void JinxTestRunsToItsEndAndSavesTheIconsRect()
        {
            // Its own process, since the harness reads the real command line, in a folder of its
            // own, which stands for the game's.
            string folder = Directory.CreateTempSubdirectory("jinxit").FullName;
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--jinx-test", "Red", "Green", "Blue" })
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
            };
            using Process example = Process.Start(start);
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            Assert.Contains("jinx-test: done", output);
            Assert.DoesNotContain("FAILED", output);
            // The PNG header holds width and height, big-endian, at bytes 16 and 20: the example's
            // sprite rect is 32 x 40 of a 64 x 64 texture.
            byte[] png = File.ReadAllBytes(Path.Combine(folder, "BepInEx", "JinxItTest", "jinx_icon.png"));
            Assert.Equal(new byte[] { 0, 0, 0, 32, 0, 0, 0, 40 }, png[16..24]);
            Directory.Delete(folder, true);
        }
    }
}
