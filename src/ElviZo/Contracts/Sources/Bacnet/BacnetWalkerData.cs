/*
 * Plain data shapes for a BACnet walker source: a point record that names one BACnet object by
 * type and instance along with its display metadata, and an editor model that holds connection,
 * polling, BBMD and selected-point settings. The settings codec maps the editor model to and from
 * a generic source record, and the defaults here are what remain when a stored setting is missing
 * or does not parse.
 */
using System.Collections.Generic;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Bacnet;

namespace ElviZo.Contracts.Sources.Bacnet
{
    public class BacnetPointDto
    {
        public uint ObjectType { get; set; } // e.g. 0 for AnalogInput, 1 for AnalogOutput
        public uint Instance { get; set; } // Object instance ID

        // Shared metadata properties
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string DeviceEndpoint { get; set; } = string.Empty;
        public SourceValueType DataType { get; set; } = SourceValueType.Double;
        public SourceItemAccess Access { get; set; } = SourceItemAccess.Read;
    }

    public class BacnetWalkerEditorModel
    {
        public Guid Id { get; set; } = Guid.Empty;
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        public string HostOrUrl { get; set; } = "0.0.0.0";
        public int Port { get; set; } = 47808;

        public int RemotePort { get; set; } = 47808;
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// Stays -1 whenever the stored device ID setting is absent or not an integer, because the
        /// codec only overwrites it on a successful parse.
        /// </summary>
        public int DeviceId { get; set; } = -1;
        public int PollIntervalMs { get; set; } = 5000;
        public bool EnableBbmd { get; set; } = false;
        public string BbmdIpAddress { get; set; } = string.Empty;
        public int BbmdPort { get; set; } = 47808;

        public int BbmdTtl { get; set; } = 1800;

        /// <summary>
        /// The codec stores this list as a single JSON string under one settings key.
        /// </summary>
        public List<BacnetPointDto> SelectedPoints { get; set; } = new();

        /// <summary>
        /// Holds the settings whose keys do not start with "bacnet.", carried through a round trip
        /// unchanged.
        /// </summary>
        public Dictionary<string, string> ExtraSettings { get; set; } = new();
    }
}
