namespace LorbeRio.Shops.Model;

    /// <summary>
    /// A build's findings, with file and mod context so the author
    /// can fix the right file.
    /// </summary>
    internal sealed class Diagnostic
    {
        public Severity Severity { get; }
        public string Source { get; }
        public string Message { get; }

        public Diagnostic(Severity severity, string source, string message)
        {
            Severity = severity;
            Source = source;
            Message = message;
        }

        public override string ToString()
        {
            // This reads as the severity, the source in brackets, then the message.
            return Severity + " [" + Source + "] " + Message;
        }
    }
