// Stand-in for GALREVAN.Framework.Hangfire: a job filter that keeps a job from being queued
// again while the same call (method and arguments) is still queued or running.
using System.Collections.Concurrent;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;

namespace GALREVAN.Framework.Hangfire
{
    public class DisableMultipleQueuedItemsFilter : JobFilterAttribute, IClientFilter, IServerFilter
    {
        private static readonly ConcurrentDictionary<string, byte> _fingerprints = new();

        public void OnCreating(CreatingContext context)
        {
            context.Canceled = !_fingerprints.TryAdd(Fingerprint(context.Job), 0);
        }

        public void OnCreated(CreatedContext context)
        {
        }

        public void OnPerforming(PerformingContext context)
        {
        }

        public void OnPerformed(PerformedContext context)
        {
            _fingerprints.TryRemove(Fingerprint(context.BackgroundJob.Job), out _);
        }

        private static string Fingerprint(Job job)
        {
            return $"{job.Type.FullName}.{job.Method.Name}({string.Join(",", job.Args)})";
        }
    }
}
