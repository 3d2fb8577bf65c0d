using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.DomainModel.SiteConfiguration.Args;

namespace ScheduleScanExample
{
    /// <summary>
    /// What the host's plug-ins hold on one machine; read from a machine file (JSON).
    /// </summary>
    public class Machine
    {
        public EProjectType ProjectType { get; set; }
        public Dictionary<EFeatureName, bool> FeatureStates { get; set; } = new();
        public Dictionary<string, string[]> DriverAutoInstallSetting { get; set; }
        public int ScheduleScanJobExecutionInterval { get; set; }
        public Dictionary<string, string> HwDiagnosticScripts { get; set; } = new();
        public Dictionary<EPreference, string> Preferences { get; set; } = new();
        public Dictionary<EAppSetting, string> AppSettings { get; set; } = new();
        public List<ScheduleScan> ScheduleScans { get; set; } = new();
        public UserNotificationState NotificationState { get; set; }
        public ERestorePoint RestoreStatus { get; set; }
        public CustomCatalogRetryCodes CatalogOutcome { get; set; }
        public DeviceDetails Device { get; set; } = new();
        public WarrantyDetails Warranty { get; set; } = new();
        public InstallDetails Install { get; set; } = new();
        public EHardwareStatus HardwareStatus { get; set; }
        /// <summary>An operation that another part of the host is running (the current app state).</summary>
        public StateInfo AppState { get; set; }
        /// <summary>2 while the AC adapter is connected.</summary>
        public int BatteryStatus { get; set; } = 2;
        public List<DriverScanDetails> Drivers { get; set; } = new();
        /// <summary>Each driver's install result code by driver id ("RequiresReboot" asks for a restart).</summary>
        public Dictionary<string, string> InstallResults { get; set; } = new();
        public List<string> HardwareDevices { get; set; } = new();
        /// <summary>Each hardware test's outcome: "Passed" or "Failed".</summary>
        public Dictionary<string, string> HardwareTests { get; set; } = new();
        /// <summary>Each software item's outcome by its id: "Completed", "Error" or "Cancelled".</summary>
        public Dictionary<string, string> SoftwareOutcomes { get; set; } = new();
        public SiteConfigurationChangedEventArgs SiteConfiguration { get; set; }
        public List<ScheduleScan> UiSettings { get; set; }

        public static Machine Load(string path) =>
            JsonSerializer.Deserialize<Machine>(File.ReadAllText(path), new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } });
    }
}
