using System;
using System.Collections.Generic;

namespace ElviZo.Contracts.Sources.Bacnet;

public class BacnetAgentEditorModel
{
    public Guid Id { get; set; } = Guid.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string HostOrUrl { get; set; } = "0.0.0.0";
    public int Port { get; set; } = 47808;
    public string Notes { get; set; } = string.Empty;

    public int DeviceId { get; set; } = 12345;
    public string DeviceName { get; set; } = "Norrelio Agent";
    public string Description { get; set; } = "Norrelio BACnet Gateway";

    public bool EnableBbmd { get; set; } = false;
    public string BbmdIpAddress { get; set; } = string.Empty;
    public int BbmdPort { get; set; } = 47808;
    public int BbmdTtl { get; set; } = 1800;

    public List<BacnetPointDto> SelectedPoints { get; set; } = new();
    public Dictionary<string, string> ExtraSettings { get; set; } = new();
}
