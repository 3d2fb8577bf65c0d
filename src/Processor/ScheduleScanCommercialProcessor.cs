/*
 * Decides whether schedule scans are enabled on commercial agents, using three boolean preferences
 * in the central data store instead of per-scan records. Hardware diagnostics and warranty checks
 * count as always on. Other scan names are answered according to the request id. The enabled-list
 * filter drops the software diagnostics entry only when all three preferences are off. Preferences
 * are read synchronously on each call that needs them, so the only state kept is the injected
 * helper.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.Processor
{
    public class ScheduleScanCommercialProcessor : IScheduleScanProcessor
    {
        #region Private Fields
        private readonly IScheduleScanPluginHelper _scheduleScanPluginHelper;
        #endregion

        #region Constructor
        public ScheduleScanCommercialProcessor(IScheduleScanPluginHelper scheduleScanPluginHelper)
        {
            _scheduleScanPluginHelper = scheduleScanPluginHelper;
        }

        /// <summary>
        /// Left empty, so when the software diags handler calls this after its last item, nothing
        /// is uploaded on this agent.
        /// </summary>
        public void UploadCollectionAfterSoftwareScheduleScan(List<EApiMessageId> messageIdList)
        {
           //Commercial agent does not support software schedule scan 
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Checks whether the hardware diags schedule scan is enabled
        /// </summary>
        /// <returns>true if the schedule scan is enabled, otherwise false</returns>
        public bool IsScheduleScanEnabled(EScheduleScanName scheduleScanName, EApiMessageId apiMessageId = EApiMessageId.Undefined)
        {
            // These two names return true before any preference is read, whatever apiMessageId is
            // passed.
            if (scheduleScanName == EScheduleScanName.HardwareDiags || scheduleScanName == EScheduleScanName.WarrantyCheck)
                return true;

            var softwareDiags = _scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.EnableSRuiScanScheduler).GetAsyncResult().GetBoolValueFromString();
            var hardwareDiags = _scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.EnableSRHDScanScheduler).GetAsyncResult().GetBoolValueFromString();
            var offlineScan = _scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.EnableOSScanScheduler).GetAsyncResult().GetBoolValueFromString();

            switch (apiMessageId)
            {
                // Undefined is the default, and it is what the software diags handler passes when
                // asking about the whole run; for example, preferences false, true, false give
                // true because one of them is set.
                case EApiMessageId.Undefined: return (softwareDiags | hardwareDiags | offlineScan);
                case EApiMessageId.SecurityScanRequest: return offlineScan;
                case EApiMessageId.NetworkOptimizationRequest: return hardwareDiags;
                case EApiMessageId.BoostPerformanceRequest: return softwareDiags;
                    // Any other request id gives false, even when all three preferences are true.
                    default: return false;
            }
        }
        /// <summary>
        /// Return the enabled schedule scan list
        /// </summary>
        /// <param name="scheduleScans">list of schedule scan</param>
        /// <returns>list of enabled schedule scan</returns>
        public IList<DomainModel.ScheduleScan> GetEnabledScheduleScanList(IList<DomainModel.ScheduleScan> scheduleScans)
        {
            var preferenceList = new List<EPreference>()
        {
            EPreference.EnableSRuiScanScheduler,EPreference.EnableSRHDScanScheduler,EPreference.EnableOSScanScheduler
        };

            // ToList evaluates the Where for all three preferences before Any runs, so every
            // preference is read; the result is true if at least one of them reads as true.
            var scanEnabled = preferenceList.Where(preference => _scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(preference).GetAsyncResult().GetBoolValueFromString()).ToList().Any();

            if (!scanEnabled)
            {
                // Matches on the string form of the enum; for example, entries SoftwareDiags and
                // HardwareDiags with every preference false leave only HardwareDiags, while any
                // true preference returns the same list instance unfiltered.
                return scheduleScans.Where(x => x.ScanName != EScheduleScanName.SoftwareDiags.ToString()).ToList();
            }
            return scheduleScans;
        }
        #endregion
    }
}
