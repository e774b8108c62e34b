/*
 * Severity levels for app log entries, ordered Info, Warn, Error.
 */
using System.Windows;
using System.Windows.Threading;

namespace Hts.App.Services;

public enum AppLogLevel
{
    Info,
    Warn,
    Error,
}
