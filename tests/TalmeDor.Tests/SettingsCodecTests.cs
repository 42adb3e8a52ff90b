/*
 * Round-trips the agent and walker editor models through their settings codecs into a SourceDto
 * and back. Typed fields, the point list and unknown extra settings must survive. A corrupt point
 * list must decode as empty instead of throwing. Each codec must refuse a SourceDto whose
 * SourceType belongs to the other.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Bacnet;

namespace TalmeDor.Tests;

public class SettingsCodecTests
{
    [Fact]
    public void Agent_settings_round_trip_keep_extras_and_refuse_other_types()
    {
        var model = new BacnetAgentEditorModel
        {
            Name = "a", DeviceId = 77, EnableBbmd = true, BbmdIpAddress = "127.0.0.1", BbmdTtl = 60,
            SelectedPoints = [new BacnetPointDto { Id = "p", ObjectType = 2, Instance = 5, DataType = SourceValueType.Bool }],
            ExtraSettings = new() { ["custom"] = "kept" }
        };
        // The points are stored in dto.Settings under PointsJsonKey, the entry overwritten below
        // with text that does not parse.
        var dto = BacnetAgentSettingsCodec.ToSourceDto(model);
        var back = BacnetAgentSettingsCodec.ToEditorModel(dto);

        Assert.Equal((77, true, "127.0.0.1", 60), (back.DeviceId, back.EnableBbmd, back.BbmdIpAddress, back.BbmdTtl));
        Assert.Equal(("p", 5u, SourceValueType.Bool), (back.SelectedPoints[0].Id, back.SelectedPoints[0].Instance, back.SelectedPoints[0].DataType));
        // ExtraSettings comes back equal, so keys the codec does not know pass through unchanged.
        Assert.Equal(new Dictionary<string, string> { ["custom"] = "kept" }, back.ExtraSettings);

        dto.Settings[BacnetAgentSettingsCodec.PointsJsonKey] = "{not json";
        // Only the point list is lost on a bad entry; ToEditorModel still returns a model.
        Assert.Empty(BacnetAgentSettingsCodec.ToEditorModel(dto).SelectedPoints);
        dto.SourceType = "norrelio.plugin.bacnetwalker";
        // With the walker's source type, the agent codec throws InvalidOperationException instead
        // of decoding.
        Assert.Throws<InvalidOperationException>(() => BacnetAgentSettingsCodec.ToEditorModel(dto));
    }

    [Fact]
    public void Walker_settings_round_trip_keep_extras_and_refuse_other_types()
    {
        var model = new BacnetWalkerEditorModel
        {
            Name = "w", Port = 0, RemotePort = 47809, DeviceId = 9, PollIntervalMs = 1500, BbmdPort = 47810,
            SelectedPoints = [new BacnetPointDto { Id = "p", DeviceEndpoint = "127.0.0.1:47809", Access = SourceItemAccess.ReadWrite }],
            ExtraSettings = new() { ["custom"] = "kept" }
        };
        var dto = BacnetWalkerSettingsCodec.ToSourceDto(model);
        var back = BacnetWalkerSettingsCodec.ToEditorModel(dto);

        // Port 0 comes back as 0, so a zero port is kept as given.
        Assert.Equal((0, 47809, 9, 1500, 47810), (back.Port, back.RemotePort, back.DeviceId, back.PollIntervalMs, back.BbmdPort));
        // The walker's points keep DeviceEndpoint and Access, fields the agent's point above does
        // not set.
        Assert.Equal(("127.0.0.1:47809", SourceItemAccess.ReadWrite), (back.SelectedPoints[0].DeviceEndpoint, back.SelectedPoints[0].Access));
        Assert.Equal(new Dictionary<string, string> { ["custom"] = "kept" }, back.ExtraSettings);

        dto.Settings[BacnetWalkerSettingsCodec.PointsJsonKey] = "{not json";
        Assert.Empty(BacnetWalkerSettingsCodec.ToEditorModel(dto).SelectedPoints);
        dto.SourceType = "norrelio.plugin.bacnetagent";
        Assert.Throws<InvalidOperationException>(() => BacnetWalkerSettingsCodec.ToEditorModel(dto));
    }
}
