using System.Reactive.Concurrency;
using System.Reactive.Subjects;

/// <summary>
/// Currently ThreadPool is used for all background threads, this is to make it 
/// easier for unit testing and to allow for overriding the behavior. The values
/// should not be changed at runtime without careful consideration
/// </summary>
public static class ThreadingSettings
{
    /// <summary>
    /// The default TimeOut Scheduit, for when you want to use in all framework methods without occupying a real thread
    /// </summary>
    public static readonly IScheduler TimeOutScheduler = Scheduler.ThreadPool;
        
    /// <summary>
    /// The Default Scheduler, replaces ThreadPool
    /// </summary>
    public static readonly IScheduler Default = Scheduler.ThreadPool;
}
