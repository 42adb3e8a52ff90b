/*
 * Converts between the generic SourceDto and the BACnet walker editor model. ToEditorModel copies
 * the common fields, reads typed values from the Settings dictionary using case-insensitive keys,
 * parses the selected points from a JSON string, and keeps every key outside the "bacnet." prefix
 * as extra settings. ToSourceDto does the reverse: it starts from the extra settings and then
 * writes the points JSON and each typed value as a string, so those keys overwrite any same-named
 * extra entry. A value that fails to parse leaves the model default in place, and malformed points
 * JSON yields an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElviZo.Contracts.Sources.Bacnet
{
    public static class BacnetWalkerSettingsCodec
    {
        /// <summary>
        /// This key also starts with "bacnet.", so the prefix filter in CopyExtraSettings would
        /// exclude it even without the explicit comparison.
        /// </summary>
        public const string PointsJsonKey = "bacnet.walker.pointsJson";

        /// <summary>
        /// Case-insensitive property matching lets point JSON bind even when its property names
        /// differ in casing from BacnetPointDto.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
        };

        static BacnetWalkerSettingsCodec()
        {
            // Runs once before any member is used, so enums such as DataType and Access are
            // written as names (for example "Double") in both directions.
            JsonOptions.Converters.Add(new JsonStringEnumConverter());
        }

        public static BacnetWalkerEditorModel ToEditorModel(SourceDto source)
        {
            // The source type comparison is ordinal and case-sensitive, so a differently cased
            // type string is rejected.
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (source.SourceType != "norrelio.plugin.bacnetwalker")
                throw new InvalidOperationException($"Source '{source.Name}' is not a BacnetWalker source.");

            // Copying into an OrdinalIgnoreCase dictionary makes every key lookup below
            // case-insensitive; a stored dictionary holding two keys that differ only in case
            // makes this constructor throw.
            var settings = source.Settings == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(source.Settings, StringComparer.OrdinalIgnoreCase);

            // A missing or non-numeric value falls back to 47808, the same default the model uses.
            int remotePort = int.TryParse(settings.GetValueOrDefault("bacnet.walker.remotePort"), out var rp) ? rp : 47808;
            var points = ReadPoints(settings);

            var model = new BacnetWalkerEditorModel
            {
                Id = source.Id,
                Name = source.Name,
                Enabled = source.Enabled,
                HostOrUrl = source.HostOrUrl ?? "0.0.0.0",
                Port = source.Port,
                RemotePort = remotePort,
                Notes = source.Notes,
                SelectedPoints = points,
                ExtraSettings = CopyExtraSettings(settings),
            };
            if (TryGetSetting(settings, "bacnet.walker.remotePort", out var remoteValue) &&
                int.TryParse(remoteValue, out var remotePortParsed))
                model.RemotePort = remotePortParsed;
            // Each block below overrides a model default only when the key exists and parses; for
            // example, a pollInterval of "abc" leaves PollIntervalMs at 5000.
            if (TryGetSetting(settings, "bacnet.walker.deviceId", out var deviceIdValue) &&
                int.TryParse(deviceIdValue, out var deviceIdParsed))
                model.DeviceId = deviceIdParsed;
            if (TryGetSetting(settings, "bacnet.walker.pollInterval", out var pollIntervalValue) &&
                int.TryParse(pollIntervalValue, out var pollIntervalParsed))
                model.PollIntervalMs = pollIntervalParsed;
            // bool.TryParse accepts "True" and "false" regardless of case, so it reads back the
            // bool.ToString output written by ToSourceDto.
            if (TryGetSetting(settings, "bacnet.walker.enableBbmd", out var enableBbmdValue) &&
                bool.TryParse(enableBbmdValue, out var enableBbmdParsed))
                model.EnableBbmd = enableBbmdParsed;
            // The address is taken as text with no parsing, unlike the numeric settings.
            if (TryGetSetting(settings, "bacnet.walker.bbmdIpAddress", out var bbmdIpAddressValue))
                model.BbmdIpAddress = bbmdIpAddressValue;
            if (TryGetSetting(settings, "bacnet.walker.bbmdPort", out var bbmdPortValue) &&
                int.TryParse(bbmdPortValue, out var bbmdPortParsed))
                model.BbmdPort = bbmdPortParsed;
            if (TryGetSetting(settings, "bacnet.walker.bbmdTtl", out var bbmdTtlValue) &&
                int.TryParse(bbmdTtlValue, out var bbmdTtlParsed))
                model.BbmdTtl = bbmdTtlParsed;

            return model;

        }

        /// <summary>
        /// Returns false with a null value when the key is missing; callers then keep the model
        /// default.
        /// </summary>
        private static bool TryGetSetting(IDictionary<string, string> settings, string key, out string? value)
        {
            return settings.TryGetValue(key, out value);
        }

        /// <summary>
        /// When a target is given, it is mutated in place and returned, and its Settings are
        /// replaced with a new dictionary rather than merged.
        /// </summary>
        public static SourceDto ToSourceDto(BacnetWalkerEditorModel model, SourceDto? target = null)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            var dto = target ?? new SourceDto();
            dto.Id = model.Id;
            dto.Name = model.Name;
            // Always writes the exact type string that ToEditorModel requires, so the result can
            // be read back.
            dto.SourceType = "norrelio.plugin.bacnetwalker";
            dto.Enabled = model.Enabled;
            dto.HostOrUrl = model.HostOrUrl ?? "0.0.0.0";
            dto.Port = model.Port;
            dto.Notes = model.Notes ?? "";

            // The extra settings are copied first so that the typed keys written below take
            // precedence over any same-named entry.
            var settings = model.ExtraSettings == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(model.ExtraSettings, StringComparer.OrdinalIgnoreCase);

            // A null point list is written as "[]" rather than being left out.
            settings[PointsJsonKey] = JsonSerializer.Serialize(model.SelectedPoints ?? new List<BacnetPointDto>(), JsonOptions);
            settings["bacnet.walker.deviceId"] = model.DeviceId.ToString();
            settings["bacnet.walker.remotePort"] = model.RemotePort.ToString();
            settings["bacnet.walker.pollInterval"] = model.PollIntervalMs.ToString();
            // bool.ToString produces "True" or "False".
            settings["bacnet.walker.enableBbmd"] = model.EnableBbmd.ToString();
            settings["bacnet.walker.bbmdIpAddress"] = model.BbmdIpAddress ?? "";
            settings["bacnet.walker.bbmdPort"] = model.BbmdPort.ToString();
            settings["bacnet.walker.bbmdTtl"] = model.BbmdTtl.ToString();

            dto.Settings = settings;
            return dto;
        }

        /// <summary>
        /// Returns an empty list when the key is missing, blank or whitespace, or holds JSON that
        /// cannot be read; settings itself must not be null.
        /// </summary>
        public static List<BacnetPointDto> ReadPoints(IDictionary<string, string> settings)
        {
            if (settings.TryGetValue(PointsJsonKey, out var json) && !string.IsNullOrWhiteSpace(json))
            {
                return DeserializeList<BacnetPointDto>(json);
            }

            return new List<BacnetPointDto>();
        }

        /// <summary>
        /// The catch swallows every exception, and a literal JSON null also becomes an empty list
        /// through the ?? operator.
        /// </summary>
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

        /// <summary>
        /// Drops every key beginning with "bacnet.", including any the model has no property for;
        /// for example, "bacnet.walker.foo" does not survive a round trip.
        /// </summary>
        private static Dictionary<string, string> CopyExtraSettings(IDictionary<string, string> settings)
        {
            return settings
                .Where(kv => !string.Equals(kv.Key, PointsJsonKey, StringComparison.OrdinalIgnoreCase)
                             && !kv.Key.StartsWith("bacnet.", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(k => k.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
        }
    }
}
