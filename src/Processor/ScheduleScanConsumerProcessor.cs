/*
 * Answers schedule scan questions for consumer agents from the per-scan records in the central
 * data store, using each record's name and auto-scan flag. After a software schedule scan run, it
 * looks at the newest scheduler-sourced result for each scan type that ran. If any of those
 * results completed, it starts a scheduled collection upload. Every store and upload call is
 * blocked on synchronously, and the only state is the injected helper and a logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Logger;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.Processor
{
    public class ScheduleScanConsumerProcessor : IScheduleScanProcessor
    {
        #region Private Fields
        private readonly IScheduleScanPluginHelper _scheduleScanPluginHelper;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(ScheduleScanConsumerProcessor));
        #endregion

        public ScheduleScanConsumerProcessor(IScheduleScanPluginHelper scheduleScanPluginHelper)
        {
            _scheduleScanPluginHelper = scheduleScanPluginHelper;
        }
        public void UploadCollectionAfterSoftwareScheduleScan(List<EApiMessageId> messageIdList)
        {
            try
            {
                // Starts false and can only become true, so a single completed fix among the
                // checked scan types is enough to trigger the upload.
                bool isFixesDone = false;

                if (messageIdList.Contains(EApiMessageId.BoostPerformanceRequest))
                {
                    var virusCleaningDetails = _scheduleScanPluginHelper.CentralDataStore.GetCleanFilesAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    // The record with the highest Id among those whose ScanSource is the scheduler
                    // counts as the latest; a null list or no match gives null, and the
                    // null-conditional Status comparison then yields false.
                    var latestVirusCleaningDetails = virusCleaningDetails?.OrderByDescending(x => x.Id).FirstOrDefault(x => x.ScanSource == EScanSource.Scheduler.ToString());
                    isFixesDone = latestVirusCleaningDetails?.Status == EScanFinalResult.Completed.ToString();

                    var boostPerformanceDetails = _scheduleScanPluginHelper.CentralDataStore.GetTunePerformanceAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    var latestBoostPerformanceDetails = boostPerformanceDetails?.OrderByDescending(x => x.Id).FirstOrDefault(x => x.ScanSource == EScanSource.Scheduler.ToString());
                    // OR-ed with the clean-files result, so either the virus cleaning or the
                    // tune-performance record alone can mark fixes as done.
                    isFixesDone = isFixesDone || latestBoostPerformanceDetails?.Status == EScanFinalResult.Completed.ToString();
                }

                // Each block runs only if its request id was in the run's list; for example, a
                // list holding only NetworkOptimizationRequest skips the clean-files,
                // tune-performance and antivirus reads.
                if (messageIdList.Contains(EApiMessageId.NetworkOptimizationRequest))
                {
                    var networkOptimizationDetails = _scheduleScanPluginHelper.CentralDataStore.GetOptimizeNetworkAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    var latestNetworkOptimizationDetails = networkOptimizationDetails?.OrderByDescending(x => x.Id).FirstOrDefault(x => x.ScanSource == EScanSource.Scheduler.ToString());
                    isFixesDone = isFixesDone || latestNetworkOptimizationDetails?.Status == EScanFinalResult.Completed.ToString();
                }

                if (messageIdList.Contains(EApiMessageId.SecurityScanRequest))
                {
                    var antivirusDetails = _scheduleScanPluginHelper.CentralDataStore.GetAntiVirusScanDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    var latestAntivirusDetails = antivirusDetails?.OrderByDescending(x => x.Id).FirstOrDefault(x => x.ScanSource == EScanSource.Scheduler.ToString());
                    isFixesDone = isFixesDone || latestAntivirusDetails?.Status == EScanFinalResult.Completed.ToString();
                }

                if (isFixesDone)
                {
                    this.Logger.Info("Fixes are done as part of Software schedule scan,so uploading collection");
                    // Blocks until the upload finishes; an exception from the upload or from any
                    // read above is caught below and only logged, so the caller carries on with
                    // its reset.
                    _scheduleScanPluginHelper.FileUpload.UploadCollectionsAsync(EUploadType.Scheduled).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            catch (Exception exception)
            {
                this.Logger.Error("Error occurred while checking if fixes are done: " + exception.Message);
            }
        }
        public bool IsScheduleScanEnabled(EScheduleScanName scheduleScanName, EApiMessageId apiMessageId = EApiMessageId.Undefined)
        {
            var scheduleScans = _scheduleScanPluginHelper.CentralDataStore.GetScheduleScanDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            // apiMessageId is not used, so every request id gets the same answer for a given scan
            // name; the stored ScanName is compared with the enum's string using ordinal,
            // case-sensitive string.Equals, and a null or empty store result gives false.
            return scheduleScans != null && scheduleScans.Count > 0 && scheduleScans.Any(x => x.ScanName.Equals(scheduleScanName.ToString()) && x.IsAutoScanEnabled);
        }

        public IList<DomainModel.ScheduleScan> GetEnabledScheduleScanList(IList<DomainModel.ScheduleScan> scheduleScans)
        {
            Logger.Info("Getting list of schedule scans which are enabled by user settings");
            // Unlike the commercial variant, filters purely on each record's own IsAutoScanEnabled
            // flag and always returns a new list.
            return scheduleScans.Where(x => x.IsAutoScanEnabled).ToList();
        }
    }
}
