/*
 * Runs the entry point with 14 seconds, density 2 and 10-second scenes, and captures console
 * output to check the line count and instance counts.
 */
using System;
using System.IO;
using Xunit;

namespace LunarSaver.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainPrintsALineASecondWithCountsFromTheSettings()
        {
            var o = new StringWriter();
            var old = Console.Out;
            Console.SetOut(o);
            // The finally block puts the old writer back even if Main throws, so later tests still
            // print to the console.
            try { typeof(Choreo).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "14", "2", "10" } }); }
            finally { Console.SetOut(old); }
            string[] lines = o.ToString().Trim().Split('\n');
            Assert.Equal(14, lines.Length);
            // density 2: 6 x 7 lanes until the dragons fade in at 5.5 s, then 4 + 4 * 16
            Assert.StartsWith("t=0 n=42 ", lines[0]);
            Assert.StartsWith("t=5 n=42 ", lines[5]);
            Assert.StartsWith("t=13 n=68 ", lines[13]);
        }
    }
}
