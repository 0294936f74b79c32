/*
 * Exercises Service1 on Linux through reflection and by hosting it under mono-service, checking
 * its effects through the log file it writes, the files its engine script creates and the Python
 * processes left running. Each test instance makes a fresh temporary folder, makes it the working
 * directory, copies the real interpreter there and writes an ini that points at the copy; Dispose
 * calls OnStop and deletes the folder. Timer ticks are driven by calling Timer_Elapsed directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

// Each test changes the working directory, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OCRR_Engine.Tests
{
    /// <summary>
    /// Each test runs in a new folder of its own, where the service's fixed Windows paths are plain
    /// file names, with a copy of the machine's Python 3 interpreter named "python".
    /// </summary>
    public class Service1Tests : IDisposable
    {
        const string Ini = "C:\\Program Files (x86)\\OCRR\\config\\configuration.ini";
        const string Script = "C:\\Program Files (x86)\\OCRR\\ocrr_engine.py";
        const string Log = "C:\\Program Files (x86)\\OCRR\\logs\\ServiceLog.txt";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID-named folder.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Runs once per test run; realpath resolves symlinks so the copy is the interpreter binary
        /// itself rather than a link.
        /// </summary>
        static readonly string interpreter = Process.Start(new ProcessStartInfo("python3", "-c \"import os, sys; print(os.path.realpath(sys.executable))\"") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd().Trim();
        readonly string python;
        readonly Service1 service = new Service1();

        public Service1Tests()
        {
            Environment.CurrentDirectory = folder;
            python = Path.Combine(folder, "python");
            // Naming the copy "python" makes its processes show under that name, which the
            // process-name checks below rely on.
            File.Copy(interpreter, python);
            File.WriteAllText(Ini, "python=" + python);
        }

        public void Dispose()
        {
            Call("OnStop");
            Directory.Delete(folder, true);
        }

        string LogText => File.Exists(Log) ? File.ReadAllText(Log) : "";

        /// <summary>
        /// Only non-public instance methods are found; an exception thrown inside reaches the test
        /// wrapped in a TargetInvocationException.
        /// </summary>
        void Call(string method, params object[] args) =>
            typeof(Service1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);

        /// <summary>
        /// Timer_Elapsed takes two arguments, both passed as null.
        /// </summary>
        void Tick() => Call("Timer_Elapsed", null, null);

        [Fact]
        public void MonoServiceStartsTicksWhilePythonRunsAndStops()
        {
            File.WriteAllText(Script, "open('engine-ran', 'w')");
            // A python process already running before the host starts, so the service should skip
            // the engine, leaving no engine-ran file.
            var running = Process.Start(python, "-c \"import time; time.sleep(120)\"");
            // The -d option sets the host's working directory to the test folder, so the relative
            // log and ini names resolve there.
            var host = Process.Start("mono-service", $"--no-daemon -d:{folder} -l:{folder}/lock {typeof(Service1).Assembly.Location}");

            Thread.Sleep(40000);
            Assert.Contains("timer Start on OnStart Method", LogText);
            Assert.Contains("Python is Already running1", LogText);
            Assert.False(File.Exists("engine-ran"));

            // SIGTERM makes mono-service stop the service; the sleeping python must then end well
            // before its 120 seconds.
            Process.Start("kill", "-TERM " + host.Id).WaitForExit();
            Assert.True(host.WaitForExit(10000));
            Assert.True(running.WaitForExit(5000));
            Assert.Contains("Timer Stoped on OnStop Method", LogText);
            Assert.Contains("Kill All Python Method is end.", LogText);
        }

        [Fact]
        public void StopPassesOverPythonThatExitedSinceItWasListed()
        {
            // Starts short-lived python processes without pause, so OnStop often lists a process
            // that exits before it is handled; 1500 calls raise the odds of hitting that gap.
            var exiting = Process.Start("bash", "-c \"until [ -e stop ]; do ./python -c pass & ./python -c pass; wait; done\"");
            for (int i = 0; i < 1500; i++)
                Call("OnStop");
            File.WriteAllText("stop", "");
            exiting.WaitForExit();
            Assert.Contains("Kill All Python Method is end.", LogText);
            Assert.DoesNotContain("OnStop Method exception", LogText);
        }

        [Fact]
        public void TickWithNoPythonRunsEngineWithIniInterpreterAndLogsItsOutput()
        {
            // Printing sys.executable shows which interpreter ran: it must be the copy named in
            // the ini.
            File.WriteAllText(Script, "import sys; print(sys.executable); sys.stderr.write('engine error')");
            Tick();
            Assert.Contains("run_cmd Output:" + python, LogText);
            Assert.Contains("run_cmd Error:engine error", LogText);
        }

        [Fact]
        public void EngineWritingMuchToStderrEndsAndIsLogged()
        {
            // 100000 bytes exceed the usual 64 KiB pipe buffer, so the engine blocks unless stderr
            // is drained while it runs; the 20 second join catches a hang.
            File.WriteAllText(Script, "import sys; sys.stderr.write('w' * 100000); print('done')");
            var tick = new Thread(Tick);
            tick.Start();
            Assert.True(tick.Join(20000));
            Assert.Contains("run_cmd Output:done", LogText);
            Assert.Contains("run_cmd Error:" + new string('w', 100000), LogText);
            Assert.Empty(Process.GetProcessesByName("python"));
        }

        /// <summary>
        /// The null case has no ini at all; "Python" differs from "python" only in case, so the key
        /// lookup is case-sensitive.
        /// </summary>
        [Theory]
        [InlineData(null, "Ini file was not exist on Path :- " + Ini)]
        [InlineData("Python=x", "Dictionary not contain python Key")]
        public void TickWithoutIniOrPythonKeyStartsNothing(string ini, string logged)
        {
            File.Delete(Ini);
            if (ini != null)
                File.WriteAllText(Ini, ini);
            Tick();
            Assert.Contains(logged, LogText);
            Assert.DoesNotContain("Run Command method Called", LogText);
            Assert.Equal("", service.GetPythonPath());
        }

        [Fact]
        public void LogsOnlyWhileIsGenerateLogsIsTrue()
        {
            File.WriteAllText("off.config", "<configuration><appSettings><add key=\"IsGenerateLogs\" value=\"false\" /></appSettings></configuration>");
            // A separate AppDomain is the only way to give the service a different configuration
            // file within one process.
            var off = AppDomain.CreateDomain("off", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Path.GetFullPath("off.config") });
            off.DoCallBack(() => new Service1().GetPythonPath());
            AppDomain.Unload(off);
            Assert.False(File.Exists(Log));
            service.GetPythonPath();
            Assert.True(File.Exists(Log));
        }

        [Fact]
        public void IniSplitsAtFirstEqualsAndKeepsFirstOfRepeatedKey()
        {
            // Expects the text after the first "=" as the value, "" for a line with no "=",
            // untrimmed keys, and the first value of a repeated key.
            File.WriteAllLines(Ini, new[] { "[paths]", "python=" + python, "", "[engine]", "url=a=b", "", "python=other", " python =x" });
            var values = service.ReadIniFile(Ini);
            Assert.Equal(python, values["python"]);
            Assert.Equal("a=b", values["url"]);
            Assert.Equal("", values["[engine]"]);
            Assert.Equal("x", values[" python "]);
            Assert.Equal(python, service.GetPythonPath());
        }
    }
}
