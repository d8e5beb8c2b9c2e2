namespace Calvirel.McQueenUpdater.Windows.UI
{
    /// <summary>
    /// Log levels, from the fewest messages to the most. Log lets a message through when the set
    /// level is at or above the message's level.
    /// </summary>
    public enum LogLevels
    {
        Error,
        Warn,
        Info,
        All,
        Verbose
    }
}
