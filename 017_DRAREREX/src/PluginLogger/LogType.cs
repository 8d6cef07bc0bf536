/*
 * Severity levels for plugin log messages, ordered Info, Warning, Error.
 */
namespace PluginLogger
{
    enum logType
    {
        Info = 0,
        Warning = 1,
        Error = 2,
    }
}
