using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Tallavel.Exceptions;
using Tallavel.Modules;
using Tallavel.Scheduler;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// Module load order and the schedules on Quartz 3. ScheduleManager is static and the module
    /// tests add schedules too, hence the shared collection.
    /// </summary>
    [Collection("GlobalStore")]
    public class CoreRulesTests : IDisposable
    {
        public class CountingJob : IJob
        {
            public static int Runs;

            public Task Execute(IJobExecutionContext context)
            {
                Interlocked.Increment(ref Runs);
                return Task.CompletedTask;
            }
        }

        private readonly string _name = "core_rules_" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            ScheduleManager.Unlock();
            if (ScheduleManager.ScheduleTriggerExists(_name))
            {
                ScheduleManager.RemoveSchedule(_name);
            }
        }

        private static ModuleMetaInfo Module(string name, params string[] dependencies) =>
            new ModuleMetaInfo { Name = name, Dependencies = dependencies.ToList() };

        private TriggerState State()
        {
            var scheduler = (IScheduler)typeof(ScheduleManager).GetProperty("Scheduler", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return scheduler.GetTriggerState(new TriggerKey(_name)).GetAwaiter().GetResult();
        }

        [Fact]
        public void SortModules_PutsEachModuleAfterItsDependenciesAlongAChain()
        {
            var sorted = ModuleManager.Instance.SortModules(new[] { Module("c", "b"), Module("b", "a"), Module("d", "a"), Module("a") });

            var names = sorted.Select(m => m.Name).ToList();
            Assert.Equal(4, names.Count);
            Assert.All(sorted, m => Assert.All(m.Dependencies, d => Assert.InRange(names.IndexOf(d), 0, names.IndexOf(m.Name) - 1)));
        }

        [Fact]
        public void SortModules_UnresolvedDependencyThrows()
        {
            Assert.Throws<UnresolvedDependencyException>(() => ModuleManager.Instance.SortModules(new[] { Module("a"), Module("b", "missing") }));
        }

        [Fact]
        public void IntervalSchedule_RunsItsJobAndItsNameIsTakenOnce()
        {
            var before = CountingJob.Runs;

            ScheduleManager.AddSchedule(typeof(CountingJob), _name, TimeSpan.FromMinutes(10));

            Assert.True(SpinWait.SpinUntil(() => CountingJob.Runs > before, 10000));
            Assert.Throws<DuplicateScheduleNameException>(() => ScheduleManager.AddSchedule(typeof(CountingJob), _name, TimeSpan.FromMinutes(10)));
        }

        [Fact]
        public void PauseAndResume_SwitchTheSchedule()
        {
            ScheduleManager.AddSchedule(typeof(CountingJob), _name, TimeSpan.FromMinutes(10), startNow: false);
            Assert.True(ScheduleManager.IsScheduleEnabled(_name));

            ScheduleManager.PauseScheduleTrigger(_name);
            Assert.False(ScheduleManager.IsScheduleEnabled(_name));
            Assert.Equal(TriggerState.Paused, State());

            ScheduleManager.ResumeScheduleTrigger(_name);
            Assert.True(ScheduleManager.IsScheduleEnabled(_name));
            Assert.Equal(TriggerState.Normal, State());
        }

        [Fact]
        public void Lock_HoldsANewSchedulePausedUntilUnlockedAndResumed()
        {
            ScheduleManager.Lock();
            ScheduleManager.AddSchedule(typeof(CountingJob), _name, TimeSpan.FromMinutes(10));
            Assert.True(ScheduleManager.IsScheduleEnabled(_name));
            Assert.Equal(TriggerState.Paused, State());

            ScheduleManager.ResumeScheduleTrigger(_name);
            Assert.Equal(TriggerState.Paused, State());

            ScheduleManager.Unlock();
            ScheduleManager.ResumeScheduleTrigger(_name);
            Assert.Equal(TriggerState.Normal, State());
        }

        [Fact]
        public void ResumeAllSchedules_AfterUnlock_ResumesWhatWasAddedOrUpdatedWhileLocked()
        {
            ScheduleManager.Lock();
            ScheduleManager.AddSchedule(typeof(CountingJob), _name, TimeSpan.FromMinutes(10));
            ScheduleManager.UpdateSchedule(_name, TimeSpan.FromMinutes(20));
            Assert.Equal(TriggerState.Paused, State());

            ScheduleManager.Unlock();
            ScheduleManager.ResumeAllSchedules();
            Assert.Equal(TriggerState.Normal, State());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ResumeAllSchedules_AfterClearOrReset_HasNothingLeftToResume(bool reset)
        {
            ScheduleManager.AddSchedule(typeof(CountingJob), _name, TimeSpan.FromMinutes(10), startNow: false);

            if (reset)
            {
                ScheduleManager.Reset();
            }
            else
            {
                ScheduleManager.Clear();
            }

            ScheduleManager.ResumeAllSchedules();
            Assert.False(ScheduleManager.ScheduleTriggerExists(_name));
        }
    }
}
