/*
 * Declares queuing background work as expression trees of method calls, which lets a call be
 * described as data instead of run at once. Work can be enqueued now, scheduled after a TimeSpan
 * delay or at a DateTimeOffset, deleted by job ID, or requeued by job ID. The generic forms run
 * the call on an instance of T.
 */
using System.Linq.Expressions;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

public interface IJobService : ITransientService
{
    // Enqueue - Fire and forget jobs
    string Enqueue(Expression<Action> methodCall);
    /// <summary>
    /// Func&lt;Task&gt; forms allow the queued call to be an async method, alongside the Action
    /// forms for void calls.
    /// </summary>
    string Enqueue(Expression<Func<Task>> methodCall);
    string Enqueue<T>(Expression<Action<T>> methodCall);
    string Enqueue<T>(Expression<Func<T, Task>> methodCall);

    // Schedule - Jobs with delay
    string Schedule(Expression<Action> methodCall, TimeSpan delay);
    string Schedule(Expression<Func<Task>> methodCall, TimeSpan delay);
    string Schedule(Expression<Action> methodCall, DateTimeOffset enqueueAt);
    string Schedule(Expression<Func<Task>> methodCall, DateTimeOffset enqueueAt);
    string Schedule<T>(Expression<Action<T>> methodCall, TimeSpan delay);
    string Schedule<T>(Expression<Func<T, Task>> methodCall, TimeSpan delay);
    string Schedule<T>(Expression<Action<T>> methodCall, DateTimeOffset enqueueAt);
    string Schedule<T>(Expression<Func<T, Task>> methodCall, DateTimeOffset enqueueAt);

    // Delete - Remove a job
    bool Delete(string jobId);
    /// <summary>
    /// These overloads add a fromState string alongside the job ID.
    /// </summary>
    bool Delete(string jobId, string fromState);

    // Requeue - Retry a failed job
    bool Requeue(string jobId);
    bool Requeue(string jobId, string fromState);
}
