using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElviZo.Contracts.Sources.Bacnet;

public static class BacnetAgentSettingsCodec
{
    public const string PointsJsonKey = "bacnet.agent.pointsJson";

    private const string BacnetAgentSourceType = "norrelio.plugin.bacnetagent";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    static BacnetAgentSettingsCodec()
    {
        JsonOptions.Converters.Add(new JsonStringEnumConverter());
    }

    public static BacnetAgentEditorModel ToEditorModel(SourceDto source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (source.SourceType != BacnetAgentSourceType)
            throw new InvalidOperationException($"Source '{source.Name}' is not a BacnetAgent source.");

        var settings = source.Settings == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(source.Settings, StringComparer.OrdinalIgnoreCase);

        var model = new BacnetAgentEditorModel
        {
            Id = source.Id,
            Name = source.Name,
            Enabled = source.Enabled,
            HostOrUrl = source.HostOrUrl ?? "0.0.0.0",
            Port = source.Port > 0 ? source.Port : 47808,
            Notes = source.Notes,
            SelectedPoints = ReadPoints(settings),
            ExtraSettings = CopyExtraSettings(settings)
        };

        if (TryGetSetting(settings, "bacnet.agent.deviceId", out var devId) && int.TryParse(devId, out var dId))
            model.DeviceId = dId;

        if (TryGetSetting(settings, "bacnet.agent.deviceName", out var devName))
            model.DeviceName = devName;

        if (TryGetSetting(settings, "bacnet.agent.description", out var devDesc))
            model.Description = devDesc;

        if (TryGetSetting(settings, "bacnet.agent.enableBbmd", out var bbmd) && bool.TryParse(bbmd, out var enableBbmd))
            model.EnableBbmd = enableBbmd;

        if (TryGetSetting(settings, "bacnet.agent.bbmdIpAddress", out var bbmdIp))
            model.BbmdIpAddress = bbmdIp;

        if (TryGetSetting(settings, "bacnet.agent.bbmdPort", out var bbmdPort) && int.TryParse(bbmdPort, out var bPort))
            model.BbmdPort = bPort;

        if (TryGetSetting(settings, "bacnet.agent.bbmdTtl", out var bbmdTtl) && int.TryParse(bbmdTtl, out var bTtl))
            model.BbmdTtl = bTtl;

        return model;
    }

    private static bool TryGetSetting(IDictionary<string, string> settings, string key, out string value) =>
        settings.TryGetValue(key, out value!);

    public static SourceDto ToSourceDto(BacnetAgentEditorModel model, SourceDto? target = null)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));

        var dto = target ?? new SourceDto();
        dto.Id = model.Id;
        dto.Name = model.Name;
        dto.SourceType = BacnetAgentSourceType;
        dto.Enabled = model.Enabled;
        dto.HostOrUrl = model.HostOrUrl ?? "0.0.0.0";
        dto.Port = model.Port > 0 ? model.Port : 47808;
        dto.Notes = model.Notes ?? "";

        var settings = model.ExtraSettings == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(model.ExtraSettings, StringComparer.OrdinalIgnoreCase);

        settings[PointsJsonKey] = JsonSerializer.Serialize(model.SelectedPoints ?? new List<BacnetPointDto>(), JsonOptions);

        settings["bacnet.agent.deviceId"] = model.DeviceId.ToString();
        settings["bacnet.agent.deviceName"] = model.DeviceName ?? "";
        settings["bacnet.agent.description"] = model.Description ?? "";
        settings["bacnet.agent.enableBbmd"] = model.EnableBbmd.ToString();
        settings["bacnet.agent.bbmdIpAddress"] = model.BbmdIpAddress ?? "";
        settings["bacnet.agent.bbmdPort"] = model.BbmdPort.ToString();
        settings["bacnet.agent.bbmdTtl"] = model.BbmdTtl.ToString();

        dto.Settings = settings;
        return dto;
    }

    public static List<BacnetPointDto> ReadPoints(IDictionary<string, string> settings)
    {
        if (settings.TryGetValue(PointsJsonKey, out var json) && !string.IsNullOrWhiteSpace(json))
        {
            return DeserializeList<BacnetPointDto>(json);
        }
        return new List<BacnetPointDto>();
    }

    private static List<T> DeserializeList<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? new List<T>();
        }
        catch
        {
            return new List<T>();
        }
    }

    private static Dictionary<string, string> CopyExtraSettings(IDictionary<string, string> settings)
    {
        return settings.Where(kv =>
            !string.Equals(kv.Key, PointsJsonKey, StringComparison.OrdinalIgnoreCase) &&
            !kv.Key.StartsWith("bacnet.", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(k => k.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
    }
}
