/*
 * Holds one shared scheduler, Rx's Scheduler.Default, in a static readonly field.
 */
using System.Reactive.Concurrency;

namespace RxHeat.Common
{
    public static class ThreadingSettings
    {
        public static readonly IScheduler TimeOutScheduler = Scheduler.Default;
    }
}
