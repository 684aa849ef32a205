// Stand-in for DorlaDex's Serilog logger (DorlaDex.Loggers.SeriLog), which cannot be had: hands each
// call on to Serilog, writing to the file that Configure names.
using System;
using Serilog;

namespace DorlaDex.Loggers.SeriLog
{
    public class Logger : DorlaDex.Common.Utilities.ILogger
    {
        private Serilog.ILogger log = Serilog.Core.Logger.None;

        public void Configure(string path)
        {
            // shared: every Client of the process may write the same file.
            log = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.File(path, shared: true).CreateLogger();
        }

        public void Debug(string message) => log.Debug(message);
        public void Info(string message) => log.Information(message);
        public void Info(Exception ex) => log.Information(ex, ex.Message);
        public void Error(string message) => log.Error(message);
        public void Error(Exception ex) => log.Error(ex, ex.Message);
    }
}
