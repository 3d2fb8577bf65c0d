// Stand-ins for the host's device plug-ins (IDriverManager, IHardwareDiagnostics,
// ISreDiagnostics): each answers a request, on a thread-pool thread, with the progress responses
// the plug-in expects, built from seeded state and carrying the request's RequestDetails.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.DomainModel.HardwareDiags;

namespace Torritix.SupportAssist.Client.AgentContracts
{
    /// <summary>
    /// The progress event shared by the device stand-ins. IsBusy is true while a handler is
    /// subscribed: the plug-in subscribes while its scan runs and unsubscribes at the end.
    /// </summary>
    public abstract class DevicePlugin
    {
        protected readonly object sync = new();
        private EventHandler<MessageResponse> progress;

        /// <summary>Host side: true while a handler is subscribed to the progress event.</summary>
        public bool IsBusy
        {
            get
            {
                lock (sync)
                {
                    return progress != null;
                }
            }
        }

        protected void Subscribe(EventHandler<MessageResponse> handler)
        {
            lock (sync)
            {
                progress += handler;
            }
        }

        protected void Unsubscribe(EventHandler<MessageResponse> handler)
        {
            lock (sync)
            {
                progress -= handler;
            }
        }

        /// <summary>Host side: a device that hangs and answers no request.</summary>
        public bool Unresponsive { get; set; }

        /// <summary>Raises a response that carries the request's details.</summary>
        protected void Respond(RequestDetails request, int progressValue, object responseData, ErrorDetails error = null)
        {
            EventHandler<MessageResponse> handlers;
            lock (sync)
            {
                handlers = Unresponsive ? null : progress;
            }
            handlers?.Invoke(this, new MessageResponse
            {
                RequestDetails = new List<RequestDetails> { request },
                Progress = progressValue,
                ResponseData = responseData,
                ErrorDetails = error,
            });
        }

        protected static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public class DriverManager : DevicePlugin, IDriverManager
    {
        private readonly CentralDataStore store;
        private readonly List<List<DriverScanDetails>> installs = new();

        public DriverManager(CentralDataStore store) => this.store = store;

        public event EventHandler<MessageResponse> DriverProgressChangedEvent
        {
            add => Subscribe(value);
            remove => Unsubscribe(value);
        }

        // Host side: seeded state.
        public ERestorePoint RestoreStatus { get; set; }
        public CustomCatalogRetryCodes CatalogOutcome { get; set; }

        /// <summary>The drivers a scan finds (templates, copied into each scan).</summary>
        public List<DriverScanDetails> AvailableDrivers { get; } = new();

        /// <summary>Driver id to install result code; missing = "Success".</summary>
        public Dictionary<string, string> InstallResults { get; } = new();

        /// <summary>Host side: the drivers each download/install asked for, in order.</summary>
        public List<List<DriverScanDetails>> Installs
        {
            get
            {
                lock (sync)
                {
                    return installs.Select(x => x.ToList()).ToList();
                }
            }
        }

        public Task<ERestorePoint> GetLastRestoreStatusAsync() => Task.FromResult(RestoreStatus);

        public Task<CustomCatalogRetryCodes> ProcessCustomCatalogAsync(EScanSource scanSource) => Task.FromResult(CatalogOutcome);

        /// <summary>Stores the scan and its drivers, then sends a progress and a final response.</summary>
        public Task ScanAsync(RequestDetails requestDetails, string sessionId) => Task.Run(async () =>
        {
            List<DriverScanDetails> found;
            lock (sync)
            {
                found = AvailableDrivers.Where(x => x != null).Select(CentralDataStore.Copy).ToList();
            }
            var scan = new DriverScan
            {
                LaunchContext = requestDetails?.ScanSource == EScanSource.ScheduleScan ? ELaunchContext.ScheduleScan : requestDetails?.LaunchContext ?? default,
                Status = found.Count > 0 ? EDriverScanStatus.Completed : EDriverScanStatus.NoUpdatesAvailable,
                ScanType = requestDetails?.ScanSource ?? default,
                AvailableDriversForUpdate = found.Count,
                ModifiedTime = Now(),
            };
            await store.SaveDriverScanAsync(scan);
            store.SaveDriverScanDetails(scan, found);

            Respond(requestDetails, 50, new DriverUpdateProgressResponse { PercentageCompleted = 50, OperationCategory = "Scan" });
            Respond(requestDetails, 100, new DriverUpdateProgressResponse
            {
                PercentageCompleted = 100,
                IsFinalResponse = true,
                OperationCategory = "Scan",
                DriverDetails = found.ToList(),
            });
        });

        /// <summary>Sends the download and install stages, then a final response with each driver's result code.</summary>
        public Task DownloadInstallAsync(RequestDetails requestDetails, string sessionId, List<DriverScanDetails> drivers) => Task.Run(() =>
        {
            var asked = drivers?.ToList() ?? new List<DriverScanDetails>();
            List<FileProgress> results;
            lock (sync)
            {
                installs.Add(asked);
                results = asked.Select(x => new FileProgress
                {
                    ResultCode = x?.DriverId != null && InstallResults.TryGetValue(x.DriverId, out var code) ? code : "Success",
                }).ToList();
                // Installed drivers are no longer found by a later scan.
                var installed = asked.Where((x, i) => results[i].ResultCode == "Success").Select(x => x?.DriverId).ToList();
                AvailableDrivers.RemoveAll(x => installed.Contains(x?.DriverId));
            }

            Respond(requestDetails, 30, Stage(30, EDriverInstallationStatus.Downloading));
            Respond(requestDetails, 60, Stage(60, EDriverInstallationStatus.InstallingSupportAssist));
            Respond(requestDetails, 100, new DriverUpdateProgressResponse
            {
                PercentageCompleted = 100,
                IsFinalResponse = true,
                OperationCategory = "Install",
                DriverInstallInfo = new DriverInstallInfo { CurrentStage = EDriverInstallationStatus.InstallationSuccessful, AllDriversProgress = results },
            });
        });

        private static DriverUpdateProgressResponse Stage(int percentage, EDriverInstallationStatus stage) => new()
        {
            PercentageCompleted = percentage,
            OperationCategory = "Install",
            DriverInstallInfo = new DriverInstallInfo { CurrentStage = stage, AllDriversProgress = new List<FileProgress>() },
        };
    }

    public class HardwareDiagnostics : DevicePlugin, IHardwareDiagnostics
    {
        private readonly List<RunTestRequest> requests = new();

        public event EventHandler<MessageResponse> OnProgressChanged
        {
            add => Subscribe(value);
            remove => Unsubscribe(value);
        }

        // Host side: seeded state.
        public List<string> Devices { get; } = new();

        /// <summary>Test name to "Passed" or "Failed".</summary>
        public Dictionary<string, string> TestResults { get; } = new();

        /// <summary>An error the run reports instead of its results; null = none.</summary>
        public ErrorDetails RunError { get; set; }

        /// <summary>Host side: the run requests received, in order.</summary>
        public List<RunTestRequest> Requests
        {
            get
            {
                lock (sync)
                {
                    return requests.ToList();
                }
            }
        }

        /// <summary>Sends the enumeration, then the error or the test results.</summary>
        public Task RunTestAsync(RunTestRequest runTestRequest) => Task.Run(() =>
        {
            SystemInformation enumeration;
            DiagsRunningInformation results;
            ErrorDetails error;
            lock (sync)
            {
                requests.Add(runTestRequest);
                enumeration = new SystemInformation { Devices = Devices.ToList() };
                results = new DiagsRunningInformation { TestResults = new Dictionary<string, string>(TestResults) };
                error = RunError;
            }

            var request = runTestRequest?.RequestDetails;
            Respond(request, 100, enumeration);
            if (error != null)
            {
                Respond(request, 100, null, error);
            }
            else
            {
                Respond(request, 100, results);
            }
        });
    }

    public class SreDiagnostics : DevicePlugin, ISreDiagnostics
    {
        private readonly CentralDataStore store;
        private readonly List<SoftwareScanRequest> requests = new();

        public SreDiagnostics(CentralDataStore store) => this.store = store;

        public event EventHandler<MessageResponse> ProgressEvent
        {
            add => Subscribe(value);
            remove => Unsubscribe(value);
        }

        /// <summary>Host side: scan id (request.ScanID) to "Completed", "Error" or "Cancelled"; missing = "Completed".</summary>
        public Dictionary<string, string> Outcomes { get; } = new();

        /// <summary>Host side: the scan requests received, in order.</summary>
        public List<SoftwareScanRequest> Requests
        {
            get
            {
                lock (sync)
                {
                    return requests.ToList();
                }
            }
        }

        public Task RunBoostPerformanceScanAsync(SoftwareScanRequest request) => Run(request, async (details, outcome) =>
        {
            await store.SaveCleanFilesScanResultAsync(Record(new CleanFile(), details, outcome), null);
            await store.SaveTunePerformanceScanResultAsync(Record(new TunePerformance(), details, outcome), null);
        });

        public Task RunNetworkOptimizationScanAsync(SoftwareScanRequest request) => Run(request, (details, outcome) =>
            store.SaveOptimizeNetworkScanResultAsync(Record(new OptimizeNetwork(), details, outcome), null));

        public Task RunSecurityScanAsync(SoftwareScanRequest request) => Run(request, (details, outcome) =>
            store.SaveAntiVirusScanResultAsync(Record(new AntiVirus(), details, outcome), null));

        /// <summary>
        /// Records the request; on "Error" sends one error response and saves nothing; otherwise
        /// saves the item's records and sends a progress and a final response.
        /// </summary>
        private Task Run(SoftwareScanRequest request, Func<RequestDetails, string, Task> save) => Task.Run(async () =>
        {
            string outcome;
            lock (sync)
            {
                requests.Add(request);
                outcome = request?.ScanID != null && Outcomes.TryGetValue(request.ScanID, out var value) ? value : "Completed";
            }

            var details = request?.RequestDetails;
            if (outcome == "Error")
            {
                Respond(details, 100, null, new ErrorDetails { Code = 1, Description = $"{request?.ScanID} failed" });
                return;
            }

            await save(details, outcome);
            Respond(details, 50, new SreResponseData());
            Respond(details, 100, new SreResponseData { IsRedirectRequired = true, IsScanCancelled = outcome == "Cancelled" });
        });

        private static T Record<T>(T record, RequestDetails details, string outcome) where T : CleanFile
        {
            record.LaunchContext = details?.LaunchContext.ToString();
            record.ScanSource = details?.ScanSource.ToString();
            record.Status = outcome;
            record.ModifiedTime = Now();
            return record;
        }
    }
}
