using System.Diagnostics.CodeAnalysis;
using Quartz;
using Tallavel.ConnectivityModule.Utilities;

namespace Tallavel.ConnectivityModule.Schedules
{
    [ExcludeFromCodeCoverage]
    [DisallowConcurrentExecution]
    public class ConnectivityJob : IJob
    {
        public void Execute(IJobExecutionContext context)
        {
            ConnectivityApi.Sweep();
        }
    }
}
