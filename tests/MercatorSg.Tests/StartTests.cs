/*
 * Runs ServiceMercatorSg.start() against an ini written beside the exe and checks where it stops,
 * capturing console output through Console, which ShuttleTests also uses. Each valid ini carries a
 * checksum line that never matches, so a full start ends at the licence check: on stdout in
 * console mode, and in the log beside the exe in service mode. The theory cases break an earlier
 * step instead.
 */
using System;
using System.IO;
using Xunit;

// start() rewrites the ini beside the exe and the tests capture the console: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MercatorSg.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Five levels up from bin/&lt;config&gt;/&lt;framework&gt;/ is the repository root that
        /// holds stubs/.
        /// </summary>
        internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/"));
        static readonly string Exe = typeof(ServiceMercatorSg).Assembly.Location;
        static readonly string LogFile = Path.ChangeExtension(Exe, ".log");

        internal static string Console(Action action)
        {
            var old = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            // The finally restores the previous writer even when the action throws.
            try { action(); }
            finally { System.Console.SetOut(old); }
            return output.ToString();
        }

        // The shipped layout; the checksum line is never the licensed one.
        static string Start(bool isService, string ini = "[MercatorGs]\nmercator\n{stubs}\n127.0.0.1\n9100\ngetlabel\nno licence\n")
        {
            string iniFile = Path.ChangeExtension(Exe, ".ini");
            if (ini == null) File.Delete(iniFile); else File.WriteAllText(iniFile, ini.Replace("{stubs}", Stubs).Replace("{bin}", AppDomain.CurrentDomain.BaseDirectory));
            // Deleting the log first leaves only this run's lines for the service test.
            File.Delete(LogFile);
            return Console(() => new ServiceMercatorSg { isService = isService }.start());
        }

        [Fact]
        public void ConsoleStartReachesTheDatabaseAndStopsAtTheLicenceCheck()
        {
            string output = Start(false);
            Assert.StartsWith("Starting service on ", output);
            Assert.EndsWith("\nIni file is corrupted !" + Environment.NewLine, output);
        }

        [Fact]
        public void ServiceStartLogsBesideTheExeAndStops()
        {
            // In service mode nothing goes to the console, and the three lines go to the log
            // instead.
            Assert.Equal("", Start(true));
            Assert.Matches("^Starting service on .*\r\nIni file is corrupted !\r\nStopping service on .*\r\n$", File.ReadAllText(LogFile));
        }

        [Theory]
        [InlineData(null, "File not found : ")]
        [InlineData("[MercatorSg]\n", "Bad format : ")]
        [InlineData("[MercatorGs]\nmercator\n/nowhere\n", "File not found : /nowhere/Mercator.connection")]
        [InlineData("[MercatorGs]\nmercator\n{bin}\n", "database \"nosuchdb\" does not exist")]
        public void StartStopsAtEachFailedCheck(string ini, string expected)
        {
            // The {bin} case reads this connection file, which names a database that does not
            // exist, so the PostgreSQL error is the expected output.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mercator.connection"), "Host=127.0.0.1;Username=mercator;Password=mercator;Database=nosuchdb");
            string output = Start(false, ini);
            Assert.Contains(expected, output);
            Assert.DoesNotContain("Ini file is corrupted", output);
        }
    }
}
