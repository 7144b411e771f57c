/*
 * A Quartz job that runs one connectivity sweep each time its trigger fires.
 * DisallowConcurrentExecution stops Quartz from starting overlapping sweeps.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Quartz;
using Tallavel.ConnectivityModule.Utilities;

namespace Tallavel.ConnectivityModule.Schedules
{
    [ExcludeFromCodeCoverage]
    [DisallowConcurrentExecution]
    public class ConnectivityJob : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            ConnectivityApi.Sweep();
            return Task.CompletedTask;
        }
    }
}
