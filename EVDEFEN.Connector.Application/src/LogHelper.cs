using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace EVDEFEN.Connector.Application
{
    public static class LogHelper
    {
        public static bool IsSetUp { get; private set; }

        /// <summary>
        /// A logger named after the class that calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger GetLogger()
        {
            return LogManager.GetLogger(new StackFrame(1, false).GetMethod().DeclaringType.FullName);
        }

        /// <summary>
        /// Sends every log event to a file in the given folder.
        /// </summary>
        public static void SetupLogs(string folder)
        {
            Directory.CreateDirectory(folder);
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(new FileTarget("file")
            {
                FileName = Path.Combine(folder, "connector.log"),
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}"
            });
            LogManager.Configuration = config;
            IsSetUp = true;
        }
    }
}
