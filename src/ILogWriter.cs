namespace Google.Play.Games.Logging
{
    /// <summary>
    /// A destination of log lines.
    /// </summary>
    public interface ILogWriter
    {
        void Write(string line);

        void Flush();
    }
}
