namespace Contracts
{
    /// <summary>
    /// Where the library writes its log lines. The caller of the library hands one in.
    /// </summary>
    public interface ILogger
    {
        void LogMessage(string message, LogLevel level);
    }

    public enum LogLevel
    {
        Info,
        Error
    }

    public enum ConnectorRunType
    {
        Scheduled,
        Manual
    }
}
