using NLog;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Tallavel.Exceptions;
using Tallavel.Shell;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using System;
using System.Collections.Generic;

namespace Tallavel.Scheduler
{
    /// <summary>
    /// The schedule manager is a global wrapper around Quartz.Net. It has the ability to add cron type triggers or simple interval triggers, remove triggers,
    /// update trigger schedules, and execute trigger jobs. It can be <see cref="Lock"/>ed when the installation is undergoing maintenance to prevent any jobs from executing, and <see cref="Unlock"/>ed to resume normal operation.
    /// Additionally, the agent tooling can enable or disable schedules on demand.
    /// </summary>
    public class ScheduleManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets a value indicating whether this <see cref="ScheduleManager" /> is locked.
        /// </summary>
        /// <value>
        /// <c>true</c> if locked; otherwise, <c>false</c>.
        /// </value>
        public static bool IsLocked { get; private set; }

        /// <summary>
        /// Names of schedules meant to run. Pausing one removes its name, and ResumeAllSchedules
        /// only revisits names listed here.
        /// </summary>
        private static IList<string> EnabledSchedules { get; set; }

        private static IScheduler Scheduler { get; set; }

        /// <summary>
        /// Lock object for every operation here. C# lock is reentrant, so nested calls such as
        /// GetScheduleTrigger into ScheduleTriggerExists do not block themselves.
        /// </summary>
        public static System.Threading.Mutex Mutex { get; private set; }

        /// <summary>
        /// The Quartz scheduler is created and started the first time this type is touched.
        /// </summary>
        static ScheduleManager()
        {
            EnabledSchedules = new List<string>();
            Mutex = new System.Threading.Mutex();
            CreateScheduler();
        }

        /// <summary>
        /// Gets a value indicating whether this scheduler is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if enabled; otherwise, <c>false</c>.
        /// </value>
        public static bool IsEnabled
        {
            // When NoSchedule is set, every Add method returns null instead of scheduling. Update,
            // fire, pause and remove are not gated by this.
            get { return !AgentShellOptions.Instance.NoSchedule; }
        }

        /// <summary>
        /// Adds a schedule that fires once after the given delay.
        /// </summary>
        /// <param name="jobType">Type of the job.</param>
        /// <param name="name">The name.</param>
        /// <param name="time">The time.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="enabled">if set to <c>true</c> [enabled].</param>
        /// <returns>The created trigger, or <c>null</c> if the manager is not enabled.</returns>
        public static ITrigger AddOneTimeSchedule(Type jobType, String name, TimeSpan time,
            Action<ITrigger> callback = null, bool enabled = true)
        {
            if (!IsEnabled)
            {
                _logger.Info("Attempted to add schedule {0}, but the manager is not enabled", name);
                return null;
            }

            lock (Mutex)
            {
                _logger.Info("Adding a one time schedule {0}: Time={1}", name, time.ToString());

                // A name becomes the trigger key in the default group, so each name can be used
                // once. A clash throws rather than replacing.
                if (ScheduleTriggerExists(name))
                {
                    throw new DuplicateScheduleNameException(name);
                }

                var triggerBuilder = TriggerBuilder.Create()
                    .WithIdentity(name)
                     .WithSimpleSchedule(x => x
                     .WithMisfireHandlingInstructionFireNow()
                     .WithRepeatCount(0))
                     .StartAt(DateTime.Now + time);

                // Registered before the job is scheduled, so it is in place when the trigger
                // completes. It matches only this trigger's name.
                AddTriggerListener(new RunOnceTriggerListener(name, callback));

                var job = JobBuilder.Create(jobType).Build();

                // skipStartCheck builds the trigger as given, with no one-second floor. Disabled
                // or locked still pauses it right after scheduling.
                return HandleBuildSchedule(name, triggerBuilder, job, true, true, TimeSpan.Zero, enabled);
            }
        }

        /// <summary>
        /// Adds a schedule that fires once at the given time.
        /// </summary>
        /// <param name="jobType">Type of the job.</param>
        /// <param name="name">The name.</param>
        /// <param name="time">The time.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="enabled">if set to <c>true</c> [enabled].</param>
        /// <returns>The created trigger, or <c>null</c> if the manager is not enabled.</returns>
        public static ITrigger AddOneTimeSchedule(Type jobType, String name, DateTime time, Action<ITrigger> callback = null, bool enabled = true)
        {
            if (!IsEnabled)
            {
                _logger.Info("Attempted to add schedule {0}, but the manager is not enabled", name);
                return null;
            }

            // Past times are rejected here; the TimeSpan overload has no such check.
            if (time < DateTime.Now)
            {
                throw new InvalidDateRangeException($"The date provided {time} is set in the past and is not valid");
            }

            lock (Mutex)
            {
                _logger.Info("Adding a one time schedule {0}: Time={1}", name, time.ToString());

                if (ScheduleTriggerExists(name))
                {
                    throw new DuplicateScheduleNameException(name);
                }

                var triggerBuilder = TriggerBuilder.Create()
                    .WithIdentity(name)
                     .WithSimpleSchedule(x => x
                     .WithMisfireHandlingInstructionFireNow()
                     .WithRepeatCount(0))
                     .StartAt(time);

                AddTriggerListener(new RunOnceTriggerListener(name, callback));

                var job = JobBuilder.Create(jobType).Build();

                return HandleBuildSchedule(name, triggerBuilder, job, true, true, TimeSpan.Zero, enabled);
            }
        }

        /// <summary>
        /// Adds a schedule driven by a cron expression.
        /// </summary>
        /// <param name="jobType">Type of the job.</param>
        /// <param name="name">The name.</param>
        /// <param name="cronString">The cron string.</param>
        /// <param name="startNow">if set to <c>true</c> [start now].</param>
        /// <param name="enabled">if set to <c>true</c> [enabled].</param>
        /// <returns>The created trigger, or <c>null</c> if the manager is not enabled.</returns>
        public static ITrigger AddSchedule(Type jobType, String name, String cronString, bool startNow = true,
            bool enabled = true)
        {
            if (!IsEnabled)
            {
                _logger.Info("Attempted to add schedule {0}, but the manager is not enabled", name);
                return null;
            }

            lock (Mutex)
            {
                _logger.Info("Adding a schedule {0}: StartNow={1}", name, startNow);

                if (ScheduleTriggerExists(name))
                {
                    throw new DuplicateScheduleNameException(name);
                }

                var triggerBuilder = TriggerBuilder.Create()
                   .WithIdentity(name)
                    .WithCronSchedule(cronString, x => 
                    x.WithMisfireHandlingInstructionDoNothing());

                var job = JobBuilder.Create(jobType).Build();

                return HandleBuildSchedule(name, triggerBuilder, job, false, startNow, TimeSpan.Zero, enabled);
            }
        }

        public static ITrigger AddSchedule(Type jobType, String name, TimeSpan time, bool startNow = true, bool enabled = true)
        {
            if (!IsEnabled)
            {
                _logger.Info("Attempted to add schedule {0}, but the manager is not enabled", name);
                return null;
            }

            lock (Mutex)
            {
                _logger.Info("Adding a schedule {0}: Time={1}; StartNow={2}", name, time.ToString(), startNow);

                if (ScheduleTriggerExists(name))
                {
                    throw new DuplicateScheduleNameException(name);
                }

                var triggerBuilder = TriggerBuilder.Create()
                    .WithIdentity(name)
                    .WithSimpleSchedule(x => x
                     .WithMisfireHandlingInstructionFireNow()
                     .WithInterval(time)
                     .RepeatForever());
                
                var startDelay = TimeSpan.Zero;
                
                // Without startNow, an enabled interval schedule first fires one interval later;
                // e.g. a 5 minute interval gives a 5 minute delay. A disabled one keeps zero,
                // which HandleBaseSchedule raises to one second.
                if (!startNow & enabled)
                {
                    startDelay = time;
                }

                var job = JobBuilder.Create(jobType).Build();

                return HandleBuildSchedule(name, triggerBuilder, job, false, startNow, startDelay, enabled);
            }
        }

        /// <summary>
        /// Rebuilds the scheduler under the lock. wasStarted records whether the old scheduler was
        /// started, and only then is the new one started again.
        /// </summary>
        public static void Clear()
        {
            lock (Mutex)
            {
                bool wasStarted = false;

                if (Scheduler != null)
                {
                    wasStarted = Scheduler.IsStarted;

                    if (wasStarted)
                    {
                        Scheduler.Standby().GetAwaiter().GetResult();
                    }

                    Scheduler.Clear().GetAwaiter().GetResult();
                    Scheduler.Shutdown(false).GetAwaiter().GetResult();

                    // Shutdown above makes Destroy return early, so Scheduler keeps the old
                    // reference until CreateScheduler replaces it.
                    Destroy();
                }

                // The old triggers are gone, so their names go too; ResumeAllSchedules would not
                // find them.
                EnabledSchedules.Clear();

                // Runs even when Scheduler was null, so Clear also recovers after Destroy.
                CreateScheduler();

                if (wasStarted)
                {
                    Scheduler.Start().GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Not guarded by Mutex. Failures are reported and logged, not rethrown. Afterwards
        /// Scheduler is null until Clear or Reset creates a new one.
        /// </summary>
        public static void Destroy()
        {
            try
            {
                if (Scheduler == null || Scheduler.IsShutdown)
                {
                    return;
                }

                Scheduler.Clear().GetAwaiter().GetResult();
                Scheduler.Shutdown(false).GetAwaiter().GetResult();
                Scheduler = null;
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex);
            }
        }

        public static bool ScheduleTriggerExists(string name)
        {
            lock (Mutex)
            {
                var key = new TriggerKey(name);
                return Scheduler.CheckExists(key).GetAwaiter().GetResult();
            }
        }

        public static ITrigger GetScheduleTrigger(string name)
        {
            lock (Mutex)
            {
                if (!ScheduleTriggerExists(name))
                {
                    throw new ScheduleNotFoundException(name);
                }

                return Scheduler.GetTrigger(new TriggerKey(name)).GetAwaiter().GetResult();
            }
        }

        public static ITrigger FireScheduleTrigger(string name)
        {
            lock (Mutex)
            {
                var trigger = GetScheduleTrigger(name);

                if (trigger == null)
                {
                    return null;
                }

                // Runs the job once now, apart from the trigger's own timing. IsLocked is not
                // consulted here.
                Scheduler.TriggerJob(trigger.JobKey).GetAwaiter().GetResult();

                return trigger;
            }
        }

        /// <summary>
        /// Locks this <see cref="ScheduleManager" />.
        /// </summary>
        public static void Lock()
        {
            lock (Mutex)
            {
                // Only sets the flag; triggers already running keep running. The flag takes effect
                // when schedules are added, updated or resumed, where it pauses or holds them.
                IsLocked = true;
            }
        }

        public static void Pause()
        {
            lock (Mutex)
            {
                // Standby stops all firing without touching trigger states or EnabledSchedules;
                // Resume starts it again.
                Scheduler.Standby().GetAwaiter().GetResult();
            }
        }

        public static void PauseAllScheduleTriggers()
        {
            lock (Mutex)
            {
                // Pauses triggers directly and leaves EnabledSchedules untouched, so
                // ResumeAllSchedules can bring back the same set.
                foreach (var k in Scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.AnyGroup()).GetAwaiter().GetResult())
                {
                    Scheduler.PauseTrigger(k).GetAwaiter().GetResult();
                }
            }
        }

        public static void PauseScheduleTrigger(string name)
        {
            lock (Mutex)
            {
                if (!ScheduleTriggerExists(name))
                {
                    throw new ScheduleNotFoundException(name);
                }

                Scheduler.PauseTrigger(new TriggerKey(name)).GetAwaiter().GetResult();
                // Dropping the name means ResumeAllSchedules will skip this schedule.
                MarkEnabled(false, name);
            }
        }

        public static bool IsScheduleEnabled(string name)
        {
            lock (Mutex)
            {
                return ScheduleTriggerExists(name) && EnabledSchedules.Contains(name);
            }
        }

        public static bool RemoveSchedule(string name)
        {
            lock (Mutex)
            {
                if (!ScheduleTriggerExists(name))
                {
                    throw new ScheduleNotFoundException(name);
                }

                if (EnabledSchedules.Contains(name))
                {
                    EnabledSchedules.Remove(name);
                }

                // A missing name throws rather than returning false.
                return Scheduler.UnscheduleJob(new TriggerKey(name)).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Resets this instance by clearing all pending schedules, destroying the current instance, and creating a new one
        /// </summary>
        public static void Reset()
        {
            // Clear already starts a fresh scheduler; Destroy then shuts that one down and
            // CreateScheduler starts another. The result is an empty, started scheduler with
            // IsLocked false.
            Clear();
            Destroy();
            CreateScheduler();
            Unlock();
        }

        /// <summary>
        /// Resumes current schedules.
        /// </summary>
        public static void Resume()
        {
            lock (Mutex)
            {
                // Leaves standby after Pause. It neither clears IsLocked nor resumes individually
                // paused triggers.
                Scheduler.Start().GetAwaiter().GetResult();
            }
        }

        public static void ResumeAllSchedules()
        {
            lock (Mutex)
            {
                // ResumeScheduleTrigger calls MarkEnabled(true), which adds only names not already
                // present, so the list does not change during this loop.
                foreach (var scheduleName in EnabledSchedules)
                {
                    ResumeScheduleTrigger(scheduleName);
                }
            }
        }

        public static void ResumeScheduleTrigger(string name)
        {
            lock (Mutex)
            {
                if (!ScheduleTriggerExists(name))
                {
                    throw new ScheduleNotFoundException(name);
                }

                // The name is recorded even while locked. The trigger itself stays paused until it
                // is resumed after Unlock.
                MarkEnabled(true, name);

                if (IsLocked)
                {
                    return;
                }

                var key = new TriggerKey(name);
                Scheduler.ResumeTrigger(key).GetAwaiter().GetResult();
            }
        }

        public static ITrigger UpdateSchedule(string name, string cronString, bool startNow = true)
        {
            lock (Mutex)
            {
                if (!ScheduleTriggerExists(name))
                {
                    throw new ScheduleNotFoundException(name);
                }

                var triggerBuilder = TriggerBuilder.Create()
                   .WithIdentity(name)
                   .WithCronSchedule(cronString, x => 
                    x.WithMisfireHandlingInstructionDoNothing());

                // Always passes enabled as true, so a paused cron schedule runs again unless
                // locked. The interval overload keeps the current enabled state.
                return HandleUpdateSchedule(name, triggerBuilder, startNow, TimeSpan.Zero, true);
            }
        }

        /// <summary>
        /// startDelay counts only when startNow is false, and values under one second become one
        /// second.
        /// </summary>
        public static ITrigger UpdateSchedule(string name, TimeSpan interval, bool startNow = true, TimeSpan startDelay = new TimeSpan())
        {
            lock (Mutex)
            {
                if (!ScheduleTriggerExists(name))
                {
                    throw new ScheduleNotFoundException(name);
                }

                var triggerBuilder = TriggerBuilder.Create()
                   .WithIdentity(name)
                   .WithSimpleSchedule(x => x
                   .WithInterval(interval)
                   .RepeatForever()
                   .WithMisfireHandlingInstructionFireNow());

                var enabled = IsScheduleEnabled(name);
                return HandleUpdateSchedule(name, triggerBuilder, startNow, startDelay, enabled);
            }
        }

        /// <summary>
        /// Unlocks this <see cref="ScheduleManager" />.
        /// </summary>
        public static void Unlock()
		{
			// Only clears the flag. Triggers paused during the lock stay paused until
			// ResumeAllSchedules or ResumeScheduleTrigger.
			lock (Mutex)
			{
				IsLocked = false;
			}
		}

		private static void AddTriggerListener(ITriggerListener listener)
		{
			Scheduler.ListenerManager.AddTriggerListener(listener, new List<IMatcher<TriggerKey>> { NameMatcher<TriggerKey>.NameEquals(listener.Name) });
		}

		private static void CreateScheduler()
		{
			Scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
			Scheduler.Start().GetAwaiter().GetResult();
		}

		private static ITrigger HandleBaseSchedule(string name, TriggerBuilder builder, bool startNow, TimeSpan startDelay, ref bool enabled)
		{
			if (startNow)
			{
				// A disabled or locked schedule is never started immediately; the caller pauses the
				// trigger after scheduling. A locked one keeps enabled, so its name stays listed.
				if (!enabled || IsLocked)
				{
					startNow = false;
				}
			}

			if (startNow)
			{
				builder = builder.StartNow();
			}
			else
			{
				// The start is at least one second out: zero or negative gives 1s, 0.5s gives 1s,
				// 90s stays 90s.
				startDelay = (startDelay <= TimeSpan.Zero) ? TimeSpan.FromSeconds(1) : TimeSpanUtility.Max(new TimeSpan[] { TimeSpan.FromSeconds(1), startDelay });
				builder = builder.StartAt(DateTime.UtcNow + startDelay);
			}

            // startNow can still be true only when enabled is, so this equals enabled &&
            // !IsLocked.
            var enable = (startNow || enabled) && !IsLocked;

            if (enable && !EnabledSchedules.Contains(name))
            {
                EnabledSchedules.Add(name);
            }

            return builder.Build();
		}

		private static ITrigger HandleBuildSchedule(string name, TriggerBuilder builder, IJobDetail job, bool skipStartCheck = false, bool startNow = true, TimeSpan startDelay = new TimeSpan(), bool enabled = true)
		{
			var trigger = skipStartCheck ? builder.Build() : HandleBaseSchedule(name, builder, startNow, startDelay, ref enabled);
			var lockDown = !enabled || IsLocked;
			Scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();

			if (lockDown)
			{
				// The trigger must exist in Quartz before it can be paused, hence after
				// ScheduleJob.
				PauseScheduleTrigger(name);
			}

			// An enabled schedule paused only by the lock is listed again, so ResumeAllSchedules
			// resumes it after Unlock.
			if (enabled)
			{
				MarkEnabled(true, name);
			}

			return trigger;
		}

		private static ITrigger HandleUpdateSchedule(string name, TriggerBuilder builder, bool startNow = false, TimeSpan startDelay = new TimeSpan(), bool enabled = true)
		{
            var trigger = HandleBaseSchedule(name, builder, startNow, startDelay, ref enabled);
           
            // Replaces the trigger under the same key and keeps its job.
            Scheduler.RescheduleJob(new TriggerKey(name), trigger).GetAwaiter().GetResult();

            if (!enabled || IsLocked)
			{
				PauseScheduleTrigger(name);
			}

			// As in HandleBuildSchedule, a schedule paused only by the lock stays listed.
			if (enabled)
			{
				MarkEnabled(true, name);
			}

			return trigger;
		}

		/// <summary>
		/// Idempotent: adding a listed name or removing an absent one changes nothing.
		/// </summary>
		private static void MarkEnabled(bool enabled, string name)
		{
			lock (Mutex)
			{
				_logger.Info("{0} Schedule {1}", enabled ? "Enabling" : "Disabling", name);

				if (enabled && !EnabledSchedules.Contains(name))
				{
					EnabledSchedules.Add(name);
					return;
				}

				if (!enabled && EnabledSchedules.Contains(name))
				{
					EnabledSchedules.Remove(name);
				}
			}
		}
	}
}
