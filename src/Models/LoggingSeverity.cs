/*
 * Three logging levels, numbered upward from Debug at 0 to Error at 2.
 */
using System.Diagnostics;
using log4net;
using log4net.Appender;
using log4net.Core;

namespace ReSI.Models
{
    public enum LoggingSeverity
    {
        Debug = 0,
        Info = 1,
        Error = 2
    }
}
