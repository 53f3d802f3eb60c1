// Stand-in for the logging package that the services name (ZALVATIA.Logging.Shared.Serilog.Seq),
// which can't be had here: it hands back the logger it is called on, so messages go to whatever
// logging the caller set up.
using Microsoft.Extensions.Logging;

namespace ZALVATIA.Logging.Shared.Serilog.Seq
{
    public static class LoggerExtensions
    {
        public static ILogger ZALVATIALog(this ILogger logger)
        {
            return logger;
        }
    }
}
