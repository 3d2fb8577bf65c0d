// Stand-in for the host's hardware diagnostics helper (Torritix.SupportAssist.Client.DiagsHelper):
// judges run-test responses, raises an alert and a notification for failed tests, saves the
// results and derives the enumeration categories.
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.HardwareDiags;
using Torritix.SupportAssist.Client.Utilities;

namespace Torritix.SupportAssist.Client.DiagsHelper
{
    public interface IDiagsHelper
    {
        (HardwareDiagsUtility.EHwDiagProceedStatus, ErrorDetails, bool) ProcessErrorFromResponse(MessageResponse response, bool isFinalResponse, DiagnosticScanInformation scanInformation);
        void CheckforHardwareFailure(DiagsRunningInformation runningInformation, ICentralDataStore centralDataStore, IAlertManagement alertManagement, INotificationManager notificationManager, DiagnosticScanInformation scanInformation);
        void SaveHardwareTestResult(DiagsRunningInformation runningInformation, ICentralDataStore centralDataStore, DiagnosticScanInformation scanInformation);
        List<string> GetFinalEnumerationResult(SystemInformation systemInformation);
    }

    public static class HardwareDiagsUtility
    {
        public enum EHwDiagProceedStatus { Success, Failed }

        public static EnumerationData CachedEnumerationData { get; set; }
    }

    public interface IDiagnosticDataTransformer { }

    public class DiagnosticDataTransformer : IDiagnosticDataTransformer { }

    public class DiagsHelper : IDiagsHelper
    {
        private const string Failed = "Failed";

        /// <summary>
        /// Failed when the response carries errors, or when a final response holds no run-test
        /// result; the last item tells whether any test failed.
        /// </summary>
        public (HardwareDiagsUtility.EHwDiagProceedStatus, ErrorDetails, bool) ProcessErrorFromResponse(MessageResponse response, bool isFinalResponse, DiagnosticScanInformation scanInformation)
        {
            var runningInformation = response.ResponseData as DiagsRunningInformation;
            bool hasFailedTest = runningInformation?.TestResults.ContainsValue(Failed) ?? false;
            if (response.ErrorDetails != null || (isFinalResponse && runningInformation == null))
            {
                return (HardwareDiagsUtility.EHwDiagProceedStatus.Failed, response.ErrorDetails, hasFailedTest);
            }
            return (HardwareDiagsUtility.EHwDiagProceedStatus.Success, null, hasFailedTest);
        }

        public void CheckforHardwareFailure(DiagsRunningInformation runningInformation, ICentralDataStore centralDataStore, IAlertManagement alertManagement, INotificationManager notificationManager, DiagnosticScanInformation scanInformation)
        {
            var failedTests = runningInformation.TestResults.Where(x => x.Value == Failed).Select(x => x.Key).ToList();
            if (failedTests.Count == 0)
            {
                return;
            }
            (alertManagement as AlertManagement)?.Raise($"Hardware test failed: {string.Join(", ", failedTests)}");
            notificationManager.ProcessNotificationAsync(ENotificationName.HardwareFailureDetected, string.Join(",", failedTests)).GetAsyncResult(false);
        }

        public void SaveHardwareTestResult(DiagsRunningInformation runningInformation, ICentralDataStore centralDataStore, DiagnosticScanInformation scanInformation)
        {
            foreach (var test in runningInformation.TestResults)
            {
                centralDataStore.SaveHwDiagResultAsync(new HardwareDiagResults
                {
                    ScriptResultKey = test.Key,
                    ScriptResult = test.Value,
                    ScanSource = scanInformation.ScanSource,
                    LaunchContext = scanInformation.LaunchContext,
                    ModifiedTime = DateTime.Now.ToUnixTimeStamp()
                }).GetAsyncResult(false);
            }
        }

        public List<string> GetFinalEnumerationResult(SystemInformation systemInformation) => systemInformation.Devices.Distinct().OrderBy(x => x).ToList();
    }
}
