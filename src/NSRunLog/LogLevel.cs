/*
 * Ranks log severity from Trace, the lowest at zero, up to Error.
 */
namespace NSRunLog
{
    using SslCertServiceIISCom;

    internal enum LogLevel
    {
        Trace = 0,
        Info,
        Warn,
        Error,
    }
}
