using Quartz;
using System;

namespace Tallavel.Scheduler
{
    /// <summary>
    /// Listener bound to a single trigger name. When that trigger completes, it removes the
    /// schedule and unregisters itself. Only then does it run the optional callback with the
    /// finished trigger.
    /// </summary>
    public class RunOnceTriggerListener : ITriggerListener
    {
        public Action<ITrigger> Callback { get; }

        public string Name { get; }

        public RunOnceTriggerListener(string name, Action<ITrigger> callback = null)
        {
            Name = name;
            Callback = callback;
        }

        public void TriggerComplete(ITrigger trigger, IJobExecutionContext context, SchedulerInstruction triggerInstructionCode)
        {
            // The schedule is removed before the callback runs, so the callback sees the schedule
            // already gone.
            ScheduleManager.RemoveSchedule(Name);
            context.Scheduler.ListenerManager.RemoveTriggerListener(Name);
            Callback?.Invoke(trigger);
        }

        public void TriggerFired(ITrigger trigger, IJobExecutionContext context)
        {
            // pass!
        }

        public void TriggerMisfired(ITrigger trigger)
        {
            // pass!
        }

        public bool VetoJobExecution(ITrigger trigger, IJobExecutionContext context)
        {
            return false;
        }
    }
}
