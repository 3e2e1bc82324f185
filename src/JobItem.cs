/*
 * Base type for queued job documents, keyed by LiteDB ObjectId.
 */
using LiteDB;

namespace CalbeTia.QueueJobs
{
    public abstract class JobItem
    {
        public virtual ObjectId Id { get; set; }
        public virtual int HP { get; set; } = 3;
    }
}
