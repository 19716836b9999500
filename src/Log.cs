using Vintagestory.API.Common;

namespace lanlara.src
{
    /// <summary>
    /// A logger that prefixes every line with its channel tag ("[bots] ..."). Built on a null
    /// logger it is silent, so callers can switch a channel off by passing null.
    /// </summary>
    public sealed class Log
    {
        private readonly ILogger logger;
        private readonly string prefix;

        private Log(ILogger logger, string tag)
        {
            this.logger = logger;
            prefix = "[" + tag + "] ";
        }

        /// <summary>A log writing to <paramref name="logger"/> under the tag; null writes nothing.</summary>
        public static Log For(ILogger logger, string tag) => new Log(logger, tag);

        public void Notification(string format, params object[] args) => logger?.Notification(prefix + format, args);
        public void Warning(string format, params object[] args) => logger?.Warning(prefix + format, args);
        public void Error(string format, params object[] args) => logger?.Error(prefix + format, args);
    }
}
