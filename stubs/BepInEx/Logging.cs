// Stand-in for BepInEx 5's logging (not the real mod loader): each line goes as "[Level: Source] text" to the
// console and to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        private static readonly object Lock = new object();
        private static string _file;
        private static StreamWriter _writer;

        // Every line written, for a program that reads the log back (the tests).
        public static event Action<string> LineWritten;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lock)
            {
                string file = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (_file != file)
                {
                    _writer?.Dispose();
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    _writer = new StreamWriter(file, false) { AutoFlush = true };
                    _file = file;
                }
                _writer.WriteLine(line);
                Console.WriteLine(line);
            }
            LineWritten?.Invoke(line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
