// The example: the library used as a caller would, against the stand-in (stubs/TuyaStandIn)
// on 127.0.0.1. With "ap" or "smartlink" it pairs a new device instead (run it inside the
// network namespace that stubs/pairing-netns.sh makes, in a terminal).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using TuyaSmart;
using TuyaSmart.Cloud.Config;
using TuyaSmart.Cloud.Model;
using TuyaSmart.Device;

var config = new ClientConfig
{
    CloudEndpointTemplate = "http://127.0.0.1:8090/api.json",
    HardwareEndpointTemplate = "http://127.0.0.1:8090/gw.json",
    MqttEndpointTemplate = "mqtt://127.0.0.1:1883",
    BeaconListenAddress = IPAddress.Loopback
};
TuyaClient NewClient() => new TuyaClient(TuyaClient.AccessKeyTypeEnum.Android, "standin-access-id", "standin-access-key",
    "eu", "example-phone", new TuyaCredentials("user@example.com", "secret1", "1"), config, null);

// Each step reports its own failure, so one failing step (a null device, a refused connection)
// does not stop the steps after it.
async Task Step(string name, Func<Task<string>> step)
{
    Console.WriteLine($"== {name}");
    try
    {
        Console.WriteLine(await step());
    }
    catch (Exception ex)
    {
        Console.WriteLine($"FAILED: {ex.Message}");
    }
}

// A cloud error shows as code and message; show only runs on a successful response.
string Result(ResponseMessage response, Func<object, string> show) =>
    response.IsSuccessful() ? show(response.GetResult()) : $"FAILED: {response.GetErrorCode()} {response.GetErrorMsg()}";

// Polls every 100 ms, at most seconds * 10 times, and checks once more at the end: WaitFor(c, 5)
// gives up after about 5 s and still returns true if the last poll met the condition.
async Task<bool> WaitFor(Func<bool> condition, int seconds)
{
    for (var i = 0; i < seconds * 10 && !condition(); i++)
        await Task.Delay(100);
    return condition();
}

var client = NewClient();
await Step("Log in", async () => Result(await client.UserLogin(), r => $"logged in as {client.AccountId}"));

// Any argument pairs a device and ends the run; "ap" picks access-point mode, every other value
// SmartLink.
if (args.Length > 0)
{
    client.RegistrationLogLine += (sender, line) => Console.WriteLine($"log: {line}");
    client.RegistrationEvent += (sender, e) => Console.WriteLine($"registered: {e.Item1}");
    await Step($"Pair ({args[0]})", async () => "devices registered: " + (args[0] == "ap"
        ? await client.DeviceRegisterAccessPointMode("Europe/London", "HomeWifi", "wifi-password", CancellationToken.None)
        : await client.DeviceRegisterSmartLinkMode("Europe/London", "HomeWifi", "wifi-password", 1, CancellationToken.None)));
    return;
}

await Step("Country list", async () => Result(await client.GetCountryList(),
    r => string.Join(", ", ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>)r).Select(c => c["name"]))));
await Step("Cloud device list", async () => Result(await client.GetDeviceList(),
    r => string.Join(", ", ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>)((System.Collections.Generic.Dictionary<string, object>)r)["devices"]).Select(d => $"{d["devId"]} ({d["name"]})"))));

// With AutoCreateDevices, a beacon from an id not yet known creates a device.
var devices = new TuyaDevices(client) { AutoCreateDevices = true };
devices.DeviceConnectionChangedEvent += (sender, connected) => Console.WriteLine($"event: {((TuyaDevice)sender).Id} connected={connected}");
devices.DeviceChangedEvent += (sender, changes) => Console.WriteLine($"event: {((TuyaDevice)sender).Id} changed " +
    string.Join(", ", changes.Select(c => $"dp {c.Item1}: {c.Item2} -> {c.Item3}")));

await Step("Sync devices", async () =>
{
    var result = await devices.SyncDevices();
    return $"success={result.success}, devices before={result.oldCount}, added={result.newCount}, now={devices.GetDeviceCount()}";
});
await Step("Discovery and TCP link", async () =>
{
    // The wait's result is ignored: after 30 s the list is printed with whatever TCP state each
    // device has.
    await WaitFor(() => devices.GetDeviceIds().All(id => devices.GetDeviceById(id).IsTcpOnline), 30);
    return string.Join(", ", devices.GetDeviceIds().Select(id => $"{id} at {devices.GetDeviceById(id).IpAddress} tcp={devices.GetDeviceById(id).IsTcpOnline}"));
});
await Step("Devices and data points", async () => string.Join(Environment.NewLine, devices.GetDeviceIds().Select(devices.GetDeviceById).Select(d =>
    $"{d.Id} {d.Name}:" + string.Concat(d.TuyaDeviceDataPoints.OrderBy(p => p.SortOrder).Select(p =>
        $"{Environment.NewLine}  dp {p.DataPointIndex} {p.Code} ({p.DataPointType}) = {p.Value}" +
        (p.Commands.Count > 0 ? " commands: " + string.Join("/", p.Commands.Select(c => $"{c.CommandName}={c.CommandValue}")) : ""))))));

async Task<string> Toggle(TuyaDevice device, int index)
{
    var dataPoint = device.TuyaDeviceDataPoints[index];
    // Throws when the data point holds no bool; Step then reports the failure.
    var wanted = !(bool)dataPoint.Value;
    dataPoint.ValueToSend = wanted;
    var (sent, count) = await device.ApplyDataPoints(TuyaDeviceApplyDataPointsEnum.Changed);
    // Value changes only when the device reports back, so this waits up to 5 s for that report.
    var confirmed = await WaitFor(() => Equals(dataPoint.Value, wanted), 5);
    return $"sent={sent} data points={count}; device now reports {dataPoint.Code}={dataPoint.Value} (confirmed={confirmed})";
}

// GetDeviceById may give null for an id that was never synced or discovered; Toggle then throws
// inside Step.
var plug = devices.GetDeviceById("plug0000000000000001");
await Step("Switch the plug over TCP", () => Toggle(plug, 1));

var bulb = devices.GetDeviceById("bulb0000000000000001");
await Step("Switch the bulb through the broker (MqttOnly)", async () =>
{
    bulb.MqttOnly = true;
    // The broker link gets up to 15 s to come up before the switch is tried.
    await WaitFor(() => bulb.IsMqttOnline, 15);
    return $"mqtt online={bulb.IsMqttOnline} tcp={bulb.IsTcpOnline} " + await Toggle(bulb, 20);
});

var cache = Path.Combine(Path.GetTempPath(), "tuya-example-devices.bin");
await Step("Save and load the device cache", async () =>
{
    using (var file = File.Create(cache))
        Console.WriteLine($"saved {devices.SaveDevices(file)} devices to {cache}");
    devices.Dispose();
    using (var loaded = new TuyaDevices(NewClient()))
    using (var file = File.OpenRead(cache))
        return "loaded: " + string.Join(", ", loaded.LoadDevices(file) ?? new System.Collections.Generic.List<string>());
});
