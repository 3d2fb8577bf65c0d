// Stand-in for the host's central data store (ICentralDataStore): in-memory tables with the
// semantics of the calls. The host seeds the public state and reads the tables back. It holds one
// current app state: saving replaces it, removing clears it whatever operation and source the
// caller names, and the service is busy while the held state says so.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;

namespace Torritix.SupportAssist.Client.AgentContracts
{
    public class CentralDataStore : ICentralDataStore
    {
        private readonly object sync = new();
        private readonly List<DomainModel.ScheduleScan> scheduleScans = new();
        private StateInfo appState;
        private readonly List<HardwareDiagResults> hardwareResults = new();
        private readonly List<CleanFile> cleanFiles = new();
        private readonly List<TunePerformance> tunePerformances = new();
        private readonly List<OptimizeNetwork> optimizeNetworks = new();
        private readonly List<AntiVirus> antiViruses = new();
        private readonly List<DriverScan> driverScans = new();
        private readonly List<DriverScanDetails> driverDetails = new();

        // Host side: seeded state. Seed the dictionaries before the plug-in runs.
        public EProjectType ProjectType { get; set; }
        public Dictionary<EPreference, string> Preferences { get; } = new();
        public Dictionary<EAppSetting, string> AppSettings { get; } = new();
        public DeviceDetails Device { get; set; }
        public WarrantyDetails Warranty { get; set; }
        public InstallDetails Install { get; set; }
        public EHardwareStatus HardwareStatus { get; set; }
        public string AlertType { get; set; }

        // Host side: snapshots of the tables.
        public List<DomainModel.ScheduleScan> ScheduleScans => Locked(() => scheduleScans.Select(Copy).ToList());
        public StateInfo AppState => Locked(() => appState);
        public List<HardwareDiagResults> HardwareResults => Locked(() => hardwareResults.ToList());
        public List<CleanFile> CleanFiles => Locked(() => cleanFiles.ToList());
        public List<TunePerformance> TunePerformances => Locked(() => tunePerformances.ToList());
        public List<OptimizeNetwork> OptimizeNetworks => Locked(() => optimizeNetworks.ToList());
        public List<AntiVirus> AntiViruses => Locked(() => antiViruses.ToList());
        public List<DriverScan> DriverScans => Locked(() => driverScans.ToList());
        public List<DriverScanDetails> DriverDetails => Locked(() => driverDetails.ToList());

        public Task<EProjectType> GetSubClientTypeAsync() => Task.FromResult(ProjectType);

        /// <summary>Copies of the records: edits change the store only when saved.</summary>
        public Task<List<DomainModel.ScheduleScan>> GetScheduleScanDetailsAsync() => Task.FromResult(ScheduleScans);

        /// <summary>Replaces the record of the same ScanName or adds it; null items are skipped.</summary>
        public Task SaveScheduleScanDetailsAsync(List<DomainModel.ScheduleScan> scans) => Locked(() =>
        {
            foreach (var scan in scans ?? new List<DomainModel.ScheduleScan>())
            {
                if (scan == null)
                {
                    continue;
                }
                scheduleScans.RemoveAll(x => x.ScanName == scan.ScanName);
                scheduleScans.Add(Copy(scan));
            }
        });

        public Task DeleteScheduleScanDetailsAsync() => Locked(() => { scheduleScans.Clear(); });

        public Task<bool> IsServiceBusyAsync() => Task.FromResult(Locked(() => appState?.IsServiceBusy == true));

        public Task SaveCurrentAppStateAsync(StateInfo stateInfo) => Locked(() => { appState = stateInfo; });

        public Task RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource scanSource) => Locked(() => { appState = null; });

        public Task<string> GetPreferenceValueAsync(EPreference preference) =>
            Task.FromResult(Locked(() => Preferences.TryGetValue(preference, out var value) ? value : null));

        public Task SavePreferenceValueAsync(EPreference preference, string value) => Locked(() => { Preferences[preference] = value; });

        public Task<string> GetAppSettingsValueAsync(EAppSetting appSetting) =>
            Task.FromResult(Locked(() => AppSettings.TryGetValue(appSetting, out var value) ? value : null));

        public Task SaveAppSettingValueAsync(EAppSetting appSetting, string value) => Locked(() => { AppSettings[appSetting] = value; });

        public Task<DeviceDetails> GetDeviceDetailsAsync() => Task.FromResult(Device);

        public Task<WarrantyDetails> GetWarrantyAsync() => Task.FromResult(Warranty);

        public Task<InstallDetails> GetInstallDetailsAsync() => Task.FromResult(Install);

        public Task<(EHardwareStatus, string)> GetHardWareStatusAndAlertTypeAsync() => Task.FromResult((HardwareStatus, AlertType));

        public Task SaveHwDiagResultAsync(HardwareDiagResults hardwareDiagResults) => Locked(() =>
        {
            if (hardwareDiagResults != null)
            {
                hardwareResults.Add(hardwareDiagResults);
            }
        });

        public Task SaveCleanFilesScanResultAsync(CleanFile cleanFile, object details) => AddWithId(cleanFiles, cleanFile);

        public Task SaveTunePerformanceScanResultAsync(TunePerformance tunePerformance, object details) => AddWithId(tunePerformances, tunePerformance);

        public Task SaveOptimizeNetworkScanResultAsync(OptimizeNetwork optimizeNetwork, object details) => AddWithId(optimizeNetworks, optimizeNetwork);

        public Task SaveAntiVirusScanResultAsync(AntiVirus antiVirus, object details) => AddWithId(antiViruses, antiVirus);

        public Task<List<CleanFile>> GetCleanFilesAsync() => Task.FromResult(CleanFiles);

        public Task<List<TunePerformance>> GetTunePerformanceAsync() => Task.FromResult(TunePerformances);

        public Task<List<OptimizeNetwork>> GetOptimizeNetworkAsync() => Task.FromResult(OptimizeNetworks);

        public Task<List<AntiVirus>> GetAntiVirusScanDetailsAsync() => Task.FromResult(AntiViruses);

        /// <summary>Gives a scan with ID 0 the next ID; replaces the scan of the same ID or adds it.</summary>
        public Task SaveDriverScanAsync(DriverScan driverScan) => Locked(() =>
        {
            if (driverScan != null)
            {
                if (driverScan.ID == 0)
                {
                    driverScan.ID = driverScans.Count == 0 ? 1 : driverScans.Max(x => x.ID) + 1;
                }
                driverScans.RemoveAll(x => x.ID == driverScan.ID);
                driverScans.Add(driverScan);
            }
        });

        /// <summary>Host side (the driver manager stand-in): stores the details found by a scan.</summary>
        public void SaveDriverScanDetails(DriverScan scan, IEnumerable<DriverScanDetails> details)
        {
            lock (sync)
            {
                foreach (var detail in details ?? Enumerable.Empty<DriverScanDetails>())
                {
                    if (detail == null)
                    {
                        continue;
                    }
                    detail.DriverScan = scan;
                    driverDetails.Add(detail);
                }
            }
        }

        public Task<List<DriverScan>> GetDriverDetailsAsync() => Task.FromResult(DriverScans);

        public Task<List<DriverScanDetails>> GetDriverScanDetailsAsync() => Task.FromResult(DriverDetails);

        public Task<List<DriverScanDetails>> GetLastScanDriverDetailsAsync()
        {
            lock (sync)
            {
                if (driverScans.Count == 0)
                {
                    return Task.FromResult(new List<DriverScanDetails>());
                }
                int lastId = driverScans.Max(x => x.ID);
                return Task.FromResult(driverDetails.Where(x => x.DriverScan?.ID == lastId).ToList());
            }
        }

        public Task<List<DriverScanDetails>> GetDriverScanDetailsByScanIdAsync(int scanId) =>
            Task.FromResult(Locked(() => driverDetails.Where(x => x.DriverScan?.ID == scanId).ToList()));

        private Task AddWithId<T>(List<T> table, T record) where T : CleanFile => Locked(() =>
        {
            if (record != null)
            {
                record.Id = table.Count == 0 ? 1 : table.Max(x => x.Id) + 1;
                table.Add(record);
            }
        });

        private T Locked<T>(Func<T> read)
        {
            lock (sync)
            {
                return read();
            }
        }

        /// <summary>Writes under the lock; the write is done when the returned task is.</summary>
        private Task Locked(Action write)
        {
            lock (sync)
            {
                write();
            }
            return Task.CompletedTask;
        }

        /// <summary>A copy of a record, as a database read would return it.</summary>
        internal static T Copy<T>(T record) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(record));
    }
}
