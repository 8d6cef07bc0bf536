/*
 * Three log levels numbered from zero: Info 0, Warning 1, Error 2.
 */
namespace PluginLogger
{
    internal enum logType
    {
        Info = 0,
        Warning,
        Error
    }
}
