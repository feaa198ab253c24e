namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Describes a work item queued with <see cref="TaskExtensions.QueueBackgroundWorkItem"/>: the
    /// request that queued it, the user it runs for, what it does and a note on the queue state.
    /// </summary>
    public class QueueBackgroundWorkParams
    {
        public QueueBackgroundWorkParams(string source, string userName, string description, string info)
        {
            Source = source;
            UserName = userName;
            Description = description;
            Info = info;
        }

        public string Source { get; }

        public string UserName { get; }

        public string Description { get; }

        public string Info { get; }

        public override string ToString()
        {
            return $"{Description} (queued by {Source} for {UserName}; {Info})";
        }
    }
}
