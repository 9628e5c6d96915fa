/*
 * Tests for building device objects: TuyaDevices synchronised from raw cloud JSON or from the
 * cloud itself, saving to and loading from a stream, and, in DataPointTests, the data-point layer
 * on its own. RawJson makes a cloud-shaped device list in which every device shares one schema,
 * product id and local key, so a test can add, drop or relabel devices simply by changing the ids
 * it passes. The TuyaDevices tests subscribe to the added, removed, synchronised, failed and
 * loaded events and check both what the events carried and the state that results. DataPointTests
 * build a set of points from an inline schema and go through type mapping, update parsing, change
 * detection and command equality, all without the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TuyaSmart.Device;
using Xunit;

namespace TuyaSmart.Tests
{
    [Collection("StandIn")]
    public class DevicesTests
    {
        /// <summary>
        /// Five points, one of each kind used here: a bool, a value with a range of 10 to 1000, a
        /// two-item enum, a string, and a string with mode "wr". The DataPointTests schema shows
        /// that a "wr" point comes out as a Command.
        /// </summary>
        private static readonly object Schema = new
        {
            schema = new object[]
            {
                new { id = 1, code = "switch_1", mode = "rw", property = new { type = "bool" } },
                new { id = 2, code = "bright_value", mode = "rw", property = new { type = "value", min = 10, max = 1000 } },
                new { id = 3, code = "work_mode", mode = "rw", property = new { type = "enum", range = new[] { "white", "colour" } } },
                new { id = 4, code = "colour_data", mode = "rw", property = new { type = "string" } },
                new { id = 5, code = "scene_data", mode = "wr", property = new { type = "string" } }
            }
        };

        private static string RawJson(params string[] ids)
        {
            // Anonymous objects are serialised as they are, so the property names here must match
            // the field names the cloud list uses.
            return JsonConvert.SerializeObject(new
            {
                devices = ids.Select(id => new
                {
                    devId = id, name = "[Hall] Lamp " + id + " ", productId = "bulbproduct00001", localKey = "0123456789abcdef", isOnline = false,
                    dps = new Dictionary<string, object> { ["1"] = true, ["2"] = 200, ["3"] = "white", ["4"] = "ff0000", ["5"] = "" },
                    schemaInfo = Schema
                })
            });
        }

        [Fact]
        public async Task SyncDevices_from_raw_json_makes_devices_with_data_points_and_drops_a_stale_one()
        {
            using var devices = new TuyaDevices(StandInFixture.NewClient());
            var added = new List<string>();
            var synchronized = 0;
            ICollection<string> removed = null;
            // Handlers are added before the first sync, so the events it raises are caught.
            devices.DevicesAdded += (s, ids) => added.AddRange(ids);
            devices.DevicesRemoved += (s, ids) => removed = ids;
            devices.DevicesSynchronized += (s, e) => synchronized++;

            // The first sync adds both lamps, raising DevicesAdded with their ids.
            var result = await devices.SyncDevices(RawJson("lamp1", "lamp2"));
            Assert.True(result.success);
            Assert.Equal(new[] { "lamp1", "lamp2" }, added.OrderBy(id => id));
            Assert.Equal(2, devices.GetDeviceCount());
            var lamp = devices.GetDeviceById("lamp1");
            Assert.Equal("[Hall] Lamp lamp1", lamp.Name);
            Assert.Equal(5, lamp.TuyaDeviceDataPoints.Count);
            Assert.Equal(true, lamp.TuyaDeviceDataPoints[1].Value);
            // Reported numbers come back as long, so the expected value has to be 200L; a plain
            // int 200 would not be equal.
            Assert.Equal(200L, lamp.TuyaDeviceDataPoints[2].Value);

            // lamp2 is gone from the cloud list and has never reported a status, so it goes.
            result = await devices.SyncDevices(RawJson("lamp1"));
            Assert.True(result.success);
            Assert.Equal(new[] { "lamp2" }, removed);
            Assert.Null(devices.GetDeviceById("lamp2"));
            // Two syncs so far, each counted once; the third sync below happens after this check.
            Assert.Equal(2, synchronized);

            // A product that the cloud does not know: the device is made from its own schema.
            result = await devices.SyncDevices(RawJson("lamp1", "lamp3").Replace("bulbproduct00001", "goneproduct00001"));
            Assert.True(result.success);
            // All five points still come out, built from the schemaInfo inside each device entry.
            Assert.Equal(5, devices.GetDeviceById("lamp3").TuyaDeviceDataPoints.Count);
        }

        /// <summary>
        /// Covers an empty string, an empty object and an object with no devices key.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{}")]
        [InlineData("{\"other\": 1}")]
        public async Task SyncDevices_with_empty_or_invalid_raw_json_fails(string rawJson)
        {
            using var devices = new TuyaDevices(StandInFixture.NewClient());
            long failures = 0;
            devices.DevicesSynchronizationFailed += (s, count) => failures = count;
            Assert.False((await devices.SyncDevices(rawJson)).success);
            // On a new instance the first failure is reported with a count of 1.
            Assert.Equal(1, failures);
        }

        [Fact]
        public async Task SyncDevices_through_the_cloud()
        {
            var client = StandInFixture.NewClient();
            await client.UserLogin();
            using var devices = new TuyaDevices(client);
            // After a login, SyncDevices with no argument fetches the list from the cloud and also
            // returns the raw JSON it used.
            var result = await devices.SyncDevices();
            Assert.True(result.success);
            var bulb = devices.GetDeviceById("bulb0000000000000001");
            Assert.Equal("Hall bulb", bulb.Name);
            // Point 25 of the bulb's product schema comes out as a Command point.
            Assert.Equal(TuyaDeviceDataPointTypeEnum.Command, bulb.TuyaDeviceDataPoints[25].DataPointType);

            using var fromRawJson = new TuyaDevices(client);
            // The raw JSON returned by the cloud sync, fed into a new instance, gives the same ids
            // and names.
            Assert.True((await fromRawJson.SyncDevices(result.rawJson)).success);
            Assert.Equal(devices.GetDeviceIds().OrderBy(id => id), fromRawJson.GetDeviceIds().OrderBy(id => id));
            Assert.Equal("Hall bulb", fromRawJson.GetDeviceById("bulb0000000000000001").Name);
        }

        [Fact]
        public async Task A_saved_cache_loads_back()
        {
            var stream = new MemoryStream();
            using (var devices = new TuyaDevices(StandInFixture.NewClient()))
            {
                await devices.SyncDevices(RawJson("lamp1", "lamp2"));
                // A later reported value of 300 for point 2, so the save is checked to keep
                // current values and not just the ones from the cloud list.
                devices.GetDeviceById("lamp1").TuyaDeviceDataPoints[2].ProcessUpdate(null, "300");
                // SaveDevices returns the number of devices it wrote.
                Assert.Equal(2, devices.SaveDevices(stream));
            }
            // The same stream is read back, so it is rewound to the start first.
            stream.Position = 0;
            using var loaded = new TuyaDevices(StandInFixture.NewClient());
            ICollection<string> loadedEvent = null;
            loaded.DevicesLoaded += (s, ids) => loadedEvent = ids;
            // LoadDevices returns the ids it loaded and raises DevicesLoaded with them.
            Assert.Equal(new[] { "lamp1", "lamp2" }, loaded.LoadDevices(stream).OrderBy(id => id));
            Assert.Equal(2, loadedEvent.Count);
            var lamp = loaded.GetDeviceById("lamp1");
            Assert.Equal(300L, lamp.TuyaDeviceDataPoints[2].Value);
            // The enum commands come back too, in the order of the schema's range.
            Assert.Equal(new[] { "white", "colour" }, lamp.TuyaDeviceDataPoints[3].Commands.Select(c => c.CommandName));

            // Bytes that are not a saved cache make LoadDevices return null rather than throw.
            Assert.Null(loaded.LoadDevices(new MemoryStream(new byte[] { 1, 2, 3 })));
        }
    }

    public class DataPointTests
    {
        /// <summary>
        /// Builds points 1 to 5 from a schema that gives a mode only for point 5.
        /// </summary>
        private static TuaDeviceDataPoints DataPoints()
        {
            var dataPoints = new TuaDeviceDataPoints();
            // Deserialising into Dictionary<string, object> leaves nested objects as JObject and
            // JArray; the schema goes through TuyaClient.ExpandJson before ProcessSchema reads it.
            var schemaInfo = TuyaClient.ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(
                "{\"schema\": [{\"id\": 1, \"code\": \"switch_1\", \"property\": {\"type\": \"bool\"}}," +
                "{\"id\": 2, \"code\": \"bright_value\", \"property\": {\"type\": \"value\"}}," +
                "{\"id\": 3, \"code\": \"work_mode\", \"property\": {\"type\": \"enum\", \"range\": [\"white\", \"colour\"]}}," +
                "{\"id\": 4, \"code\": \"colour_data\", \"property\": {\"type\": \"string\"}}," +
                "{\"id\": 5, \"code\": \"scene_data\", \"mode\": \"wr\", \"property\": {\"type\": \"string\"}}]}"));
            TuyaDeviceDataPoint.ProcessSchema(schemaInfo, dataPoints);
            return dataPoints;
        }

        [Fact]
        public void Schema_and_rules_give_types_sort_order_and_commands()
        {
            var dataPoints = DataPoints();
            Assert.Equal(TuyaDeviceDataPointTypeEnum.Boolean, dataPoints[1].DataPointType);
            // A bool point gets two commands, Off then On.
            Assert.Equal(new[] { "Off", "On" }, dataPoints[1].Commands.Select(c => c.CommandName));
            Assert.Equal(1, dataPoints[1].SortOrder);
            Assert.Equal(TuyaDeviceDataPointTypeEnum.Value, dataPoints[2].DataPointType);
            // Enum commands take the index of each range entry as their value: white is 0 and
            // colour is 1.
            Assert.Equal(new[] { 0, 1 }, dataPoints[3].Commands.Select(c => c.CommandValue));
            Assert.Equal(TuyaDeviceDataPointTypeEnum.String, dataPoints[4].DataPointType);
            // Mode "wr" makes point 5 a Command, even though its property type is string.
            Assert.Equal(TuyaDeviceDataPointTypeEnum.Command, dataPoints[5].DataPointType);
        }

        [Fact]
        public void ProcessUpdate_parses_each_kind_and_reports_changes_only()
        {
            var dataPoints = DataPoints();
            // ProcessUpdate returns (changed, old value, new value); this first update goes from
            // null to true.
            Assert.Equal((true, (object)null, (object)true), dataPoints[1].ProcessUpdate(null, "True"));
            // Reporting the same value again counts as no change.
            Assert.False(dataPoints[1].ProcessUpdate(null, "True").Item1);
            Assert.Equal((true, (object)null, (object)128L), dataPoints[2].ProcessUpdate(null, "128"));
            Assert.False(dataPoints[2].ProcessUpdate(null, "128").Item1);
            Assert.Equal("colour", dataPoints[3].ProcessUpdate(null, "colour").Item3);
            Assert.Equal("ff0000", dataPoints[4].ProcessUpdate(null, "ff0000").Item3);
            // Text that cannot be read as a number, sent to a value point, throws FormatException.
            Assert.Throws<FormatException>(() => dataPoints[2].ProcessUpdate(null, "bright"));

            // Point 1 changes from true to false and is listed. Point 2 gets 128L, equal to its
            // current value, so it is left out. "x" is not a number and there is no point 9, so
            // both are skipped, which leaves only point 1.
            var updates = dataPoints.ProcessUpdates(null, new Dictionary<string, object> { ["1"] = false, ["2"] = 128L, ["x"] = 1, ["9"] = 1 });
            Assert.Equal(new[] { 1 }, updates.Select(u => u.Item1));
        }

        [Fact]
        public void GetChanges_gives_all_or_only_the_values_that_wait()
        {
            var dataPoints = DataPoints();
            foreach (var (index, value) in new[] { (1, "True"), (2, "128"), (3, "white"), (4, "ff0000") })
                dataPoints[index].ProcessUpdate(null, value);
            // Changed gives null, not an empty list, when nothing is waiting to be sent.
            Assert.Null(dataPoints.GetChanges(null, TuyaDeviceApplyDataPointsEnum.Changed));
            // All lists only points 1 to 4; point 5 has never had a value and is not included.
            Assert.Equal(new[] { 1, 2, 3, 4 }, dataPoints.GetChanges(null, TuyaDeviceApplyDataPointsEnum.All).Select(c => c.Item1));

            dataPoints[2].ValueToSend = 128L; // equal to the current value: no change
            dataPoints[3].ValueToSend = "colour";
            dataPoints[5].ValueToSend = "scene";
            // Only point 3 comes back. Point 2's value to send equals its current value, and point
            // 5, a command point with no reported value, is not listed either.
            var change = Assert.Single(dataPoints.GetChanges(null, TuyaDeviceApplyDataPointsEnum.Changed));
            Assert.Equal((3, "white", "colour"), (change.Item1, change.Item2, change.Item3));

            // The reported value no longer waits.
            dataPoints[3].ProcessUpdate(null, "colour");
            // GetChange gives (waiting, current value, value to send).
            Assert.Equal((false, "colour", "colour"), dataPoints[3].GetChange(null));

            // So does a number set as an int, once the device reports it (as a long).
            dataPoints[2].ValueToSend = 730;
            // An int 730 waiting to be sent and a long 730 that was reported count as equal, so
            // nothing is left waiting.
            dataPoints[2].ProcessUpdate(null, "730");
            Assert.Null(dataPoints.GetChanges(null, TuyaDeviceApplyDataPointsEnum.Changed));
        }

        [Fact]
        public void Equal_commands_have_equal_hash_codes()
        {
            // The last two constructor arguments differ between these two commands.
            var on = new TuyaDeviceDataPointCommand("On", 1, "True", 0);
            var onOtherData = new TuyaDeviceDataPointCommand("On", 1, "1", 5);
            // Commands are equal when their name and value match, whatever the other two arguments
            // hold, and their hash codes agree, as dictionaries and sets need.
            Assert.Equal(on, onOtherData);
            Assert.Equal(on.GetHashCode(), onOtherData.GetHashCode());
            // The same name with another value is a different command.
            Assert.NotEqual(on, new TuyaDeviceDataPointCommand("On", 0, "True", 0));
        }
    }
}
