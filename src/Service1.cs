/*
 * Runs as a Windows service that checks every 30 seconds whether any process named "python" is
 * running and, if none is, launches a Python script with an interpreter path read from an ini
 * file. The constructor builds the timer, OnStart starts it, and each Timer_Elapsed tick calls
 * GetPythonPath (which uses ReadIniFile) and then run_cmd, which blocks until the script exits.
 * OnStop halts the timer and kills every python process. Each step logs through WriteToFile, which
 * writes only when the IsGenerateLogs app setting is true.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Timers;

namespace OCRR_Engine
{
    public class Service1 : ServiceBase
    {

        /// <summary>
        /// Raises Elapsed on a thread-pool thread once started. AutoReset keeps its default of
        /// true, so ticks keep arriving while an earlier tick is still blocked in run_cmd.
        /// </summary>
        private System.Timers.Timer timer;
        public Service1()
        {
            InitializeComponent();
            try
            {
                timer = new System.Timers.Timer();
                // Interval is in milliseconds, so 30000 means one tick every 30 seconds.
                timer.Interval = 30000;
                // The timer stays off until OnStart starts it.
                timer.Enabled = false;
                timer.Elapsed += Timer_Elapsed;
            }
            catch (Exception)
            {
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                timer.Start();
                // The log entry comes after Start, so it appears only if the timer actually
                // started.
                WriteToFile("timer Start on OnStart Method");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// File.ReadLines throws if the file is missing, so callers must guard for that;
        /// GetPythonPath checks File.Exists and also catches. Keys and values are not trimmed:
        /// "python = C:\x" gives the key "python ", which a lookup of "python" does not match.
        /// </summary>
        public Dictionary<string, string> ReadIniFile(string fileName)
        {
            WriteToFile("ReadIniFile Mehod Called");
            // Each line splits on '=' and everything after the first '=' is rejoined, so
            // "python=C:\a=b" gives key "python" and value "C:\a=b". A line with no '=' gives an
            // empty value, and a repeated key keeps its first value.
            var dictionary = File.ReadLines(fileName)
                .Select(s => s.Split('='))
                .Select(s => new
                {
                    key = s[0],
                    value = string.Join("=", s.Select((o, n) => new
                    {
                        o = o,
                        n = n
                    }).Where(o => o.n > 0).Select(o => o.o))
                })
                .GroupBy(o => o.key).Select(g => g.First())
                .ToDictionary(o => o.key, o => o.value);

            return dictionary;
        }

        public string GetPythonPath()
        {
            try
            {
                string pythonPath = string.Empty;

                // The ini must contain a line beginning exactly with "python=" for a path to be
                // found.
                string iniPath = "C:\\Program Files (x86)\\OCRR\\config\\configuration.ini";

                bool isFileExist = File.Exists(iniPath);
                if (isFileExist)
                {

                    Dictionary<string, string> dictionary = ReadIniFile(iniPath);
                    WriteToFile("ReadIniFile Mehod end");
                    if (dictionary.ContainsKey("python"))
                    {
                        pythonPath = dictionary["python"];
                        WriteToFile("GetPythonPath method return python path :- " + pythonPath);

                    }
                    else
                    {
                        WriteToFile("Dictionary not contain python Key");

                    }
                }
                else
                {
                    WriteToFile("Ini file was not exist on Path :- " + iniPath);
                }
                // An empty string comes back for a missing file, a missing key or any exception.
                // Timer_Elapsed treats an empty or whitespace path as a reason not to launch.
                return pythonPath;
            }
            catch (Exception ex)
            {
                WriteToFile("GetPythonPath Method Exception :- " + ex.Message);
                return string.Empty;
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                WriteToFile("Timer_Elapsed method called  ");

                // The name is matched without its extension, so python.exe counts. Any python
                // process on the machine suppresses a launch, not only one this service started.
                Process[] processes = Process.GetProcessesByName("python");

                if (processes.Length == 0)
                {
                    WriteToFile("Timer_Elapsed method Python process length is 0 ");
                    string pythonPath = GetPythonPath();
                    WriteToFile("python exe path getting from GetPythonPath Method " + pythonPath);
                    if (!string.IsNullOrWhiteSpace(pythonPath))
                    {
                        WriteToFile("python exe path is not null or white space " + pythonPath);

                        WriteToFile("Run Command method Called");
                        // Runs synchronously on this tick's thread until the script ends.
                        // Meanwhile, if the interpreter's process is named python, later ticks
                        // find it and take the else branch.
                        run_cmd(pythonPath);
                        WriteToFile("Run Command method End");

                    }
                }
                else
                {
                    WriteToFile("Python is Already running" + processes.Length);
                    foreach (Process process in processes)
                    {
                        // Disposing releases only the handles held by these Process objects; the
                        // running processes keep running.
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToFile("Timer_Elapsed Method Exception :- " + ex.Message);
            }
        }

        private void run_cmd(string pythonPath)
        {
            try
            {
                // The path contains spaces, so it is wrapped in quotes in Arguments below.
                string scriptPath = "C:\\Program Files (x86)\\OCRR\\ocrr_engine.py";

                var startInfo = new ProcessStartInfo
                {
                    FileName = pythonPath,
                    Arguments = $"\"{scriptPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

               
                var process = new Process { StartInfo = startInfo };
                process.Start();

                // stderr is read asynchronously while stdout is read to its end, so the script
                // cannot stall on a full stderr pipe.
                var errorTask = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // Result blocks until stderr reaches its end, which normally happens when the
                // script exits.
                string error = errorTask.Result;

                // Both streams are fully read first, and WaitForExit makes sure the exit has
                // completed before Close releases the handle.
                process.WaitForExit();               
                process.Close();

                // Output is logged only after the script exits, so a long-running script leaves
                // nothing in the log until then.
                WriteToFile("run_cmd Output:" + output);
                WriteToFile("run_cmd Error:" + error);
            }
            catch (Exception ex)
            {
                WriteToFile("run_cmd exception :-  " + ex.Message);
            }
        }

        private void WriteToFile(string text)
        {
            try
            {

                // A missing setting is null, which Convert.ToBoolean turns into false, so logging
                // is off by default. A value such as "yes" throws FormatException, which the catch
                // swallows, so nothing is logged either.
                bool isGenerateLogs = Convert.ToBoolean(ConfigurationManager.AppSettings["IsGenerateLogs"]);
                if (isGenerateLogs)
                {
                    string path = "C:\\Program Files (x86)\\OCRR\\logs\\ServiceLog.txt";
                    // The true argument appends. The file is opened and closed for every entry,
                    // and a missing logs folder makes the constructor throw into the empty catch.
                    using (StreamWriter writer = new StreamWriter(path, true))
                    {
                        // "hh" together with "tt" gives a 12-hour clock, so 14:05:09 is written as
                        // "02:05:09 PM".
                        writer.WriteLine(DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt") + "               " + text);
                        writer.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        protected override void OnStop()
        {
            try
            {
                // The timer is stopped before the kill so that no further ticks are raised to
                // start python again.
                timer.Stop();
                WriteToFile("Timer Stoped on OnStop Method ");
                WriteToFile("Kill All Python Method is called.");
                // Ends every process named "python", including ones this service did not start; one
                // that has exited since it was listed is passed over.
                Process[] processes = Process.GetProcessesByName("python");

                if (processes.Length > 0)
                {
                    foreach (Process process in processes)
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception) when (process.HasExited)
                        {
                        }
                    }
                }

                WriteToFile("Kill All Python Method is end.");
            }
            catch (Exception ex)
            {
                WriteToFile("OnStop Method exception: -" + ex.Message);
            }
        }
        #region Protected Methods

        /// <summary>
        /// Disposes the container created in InitializeComponent, then the base service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }
}
