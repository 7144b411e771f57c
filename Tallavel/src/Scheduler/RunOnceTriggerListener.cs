/*
 * Trigger listener for one-shot schedules. When its trigger completes, it removes the schedule
 * with the same name from ScheduleManager, unregisters itself, and then calls the optional
 * callback. Name must equal the trigger's name, because both removals look it up by that name.
 */
using Quartz;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Tallavel.Scheduler
{
    public class RunOnceTriggerListener : ITriggerListener
    {
        public Action<ITrigger> Callback { get; }

        public string Name { get; }

        public RunOnceTriggerListener(string name, Action<ITrigger> callback = null)
        {
            Name = name;
            Callback = callback;
        }

        /// <summary>
        /// If RemoveSchedule throws ScheduleNotFoundException, the listener stays registered and
        /// the callback never runs. The callback runs last, so it sees the schedule already gone.
        /// </summary>
        public Task TriggerComplete(ITrigger trigger, IJobExecutionContext context, SchedulerInstruction triggerInstructionCode, CancellationToken cancellationToken = default)
        {
            ScheduleManager.RemoveSchedule(Name);
            context.Scheduler.ListenerManager.RemoveTriggerListener(Name);
            Callback?.Invoke(trigger);
            return Task.CompletedTask;
        }

        public Task TriggerFired(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            // pass!
            return Task.CompletedTask;
        }

        public Task TriggerMisfired(ITrigger trigger, CancellationToken cancellationToken = default)
        {
            // pass!
            return Task.CompletedTask;
        }

        public Task<bool> VetoJobExecution(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            // Returning false lets the job run every time.
            return Task.FromResult(false);
        }
    }
}
