/*
 * Severity levels for plugin log messages; Error also raises OnPosError.
 */
using System.Xml.Serialization;

namespace PluginLogger
{
    enum logType
    {
        Info,
        Warning,
        Error
    }
}
