// Stand-in for the maker's ValteMex.Logging library, which can't be had: the Log class with the
// members the four folders call, handing on to log4net. Verbose is log4net's Verbose level.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Core;

namespace ValteMex.Logging
{
    public class Log
    {
        private readonly ILog log;

        public Log()
        {
            var type = new StackFrame(1, false).GetMethod()?.DeclaringType;
            log = LogManager.GetLogger(Assembly.GetCallingAssembly(), type != null ? type.FullName : "ValteMex");
        }

        /// <summary>Sets log4net up from the given file, or from the application's config file when empty.</summary>
        public static void Configure(string configFile)
        {
            var repository = LogManager.GetRepository(Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly());
            if (!string.IsNullOrEmpty(configFile) && File.Exists(configFile))
                XmlConfigurator.Configure(repository, new FileInfo(configFile));
            else
                XmlConfigurator.Configure(repository);
        }

        public bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
        public bool IsInfoEnabled { get { return log.IsInfoEnabled; } }
        public bool IsVerboseEnabled { get { return log.Logger.IsEnabledFor(Level.Verbose); } }

        public void Verbose(object message) { Verbose(message, null); }
        public void Verbose(object message, Exception ex) { log.Logger.Log(typeof(Log), Level.Verbose, message, ex); }
        public void VerboseFormat(string format, params object[] args) { Verbose(string.Format(format, args)); }

        public void Debug(object message) { log.Debug(message); }
        public void Debug(object message, Exception ex) { log.Debug(message, ex); }
        public void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }

        public void Info(object message) { log.Info(message); }
        public void Info(object message, Exception ex) { log.Info(message, ex); }
        public void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }

        public void Warn(object message) { log.Warn(message); }
        public void Warn(object message, Exception ex) { log.Warn(message, ex); }
        public void WarnFormat(string format, params object[] args) { log.WarnFormat(format, args); }

        public void Error(object message) { log.Error(message); }
        public void Error(object message, Exception ex) { log.Error(message, ex); }
        public void ErrorFormat(string format, params object[] args) { log.ErrorFormat(format, args); }

        public void Fatal(object message) { log.Fatal(message); }
        public void Fatal(object message, Exception ex) { log.Fatal(message, ex); }

        /// <summary>Logs the entry and the exit of a block at Verbose level.</summary>
        public IDisposable Block() { return Block(new StackFrame(1, false).GetMethod()?.Name); }

        public IDisposable Block(string name)
        {
            Verbose("Entering " + name);
            return new BlockEnd(this, name);
        }

        private sealed class BlockEnd : IDisposable
        {
            private readonly Log owner;
            private readonly string name;
            public BlockEnd(Log owner, string name) { this.owner = owner; this.name = name; }
            public void Dispose() { owner.Verbose("Leaving " + name); }
        }
    }
}
