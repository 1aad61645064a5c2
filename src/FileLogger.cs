using System;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// Appends one time-stamped line per message to the log file that the settings name.
/// </summary>
internal sealed class FileLogger {
    private readonly string path;
    private readonly object gate = new object();

    public FileLogger(string path) { this.path = path; }

    public void Log(string message) {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine;
        lock(gate) File.AppendAllText(path, line, new UTF8Encoding(false));
    }
}
