using System;
using System.Collections.Generic;
using System.Linq;

namespace TuyaSmart.Device
{
    public enum TuyaDeviceDataPointTypeEnum
    {
        Command,
        Boolean,
        Value,
        Enum,
        String
    }

    public enum TuyaDeviceApplyDataPointsEnum
    {
        All,
        Changed
    }

    /// <summary>
    ///     One data point of a <see cref="TuyaDevice" />, built from an entry of the product schema
    ///     and the rules in DataPointRules.hjson.
    /// </summary>
    [Serializable]
    public class TuyaDeviceDataPoint
    {
        public int DataPointIndex { get; private set; }

        public string Code { get; private set; }

        /// <summary>rw, ro or wr, as the schema gives it.</summary>
        public string Mode { get; private set; }

        public TuyaDeviceDataPointTypeEnum DataPointType { get; private set; }

        public int SortOrder { get; private set; }

        /// <summary>The schema's property: type and its range or bounds.</summary>
        public Dictionary<string, object> Property { get; private set; }

        public List<TuyaDeviceDataPointCommand> Commands { get; } = new List<TuyaDeviceDataPointCommand>();

        /// <summary>The value the device last reported.</summary>
        public object Value { get; private set; }

        /// <summary>The value to send with ApplyDataPoints; null when none waits.</summary>
        public object ValueToSend { get; set; }

        internal static void ProcessSchema(Dictionary<string, object> schemaInfo, TuaDeviceDataPoints dataPoints)
        {
            foreach (var entry in (List<Dictionary<string, object>>)schemaInfo["schema"])
            {
                var property = entry.TryGetValue("property", out var value) ? (Dictionary<string, object>)value : new Dictionary<string, object>();
                var propertyType = property.TryGetValue("type", out value) ? value.ToString() : string.Empty;
                var dataPoint = new TuyaDeviceDataPoint
                {
                    DataPointIndex = Convert.ToInt32(entry["id"]),
                    Code = entry.TryGetValue("code", out value) ? value.ToString() : string.Empty,
                    Mode = entry.TryGetValue("mode", out value) ? value.ToString() : "rw",
                    Property = property,
                    DataPointType = propertyType == "bool" ? TuyaDeviceDataPointTypeEnum.Boolean
                        : propertyType == "value" ? TuyaDeviceDataPointTypeEnum.Value
                        : propertyType == "enum" ? TuyaDeviceDataPointTypeEnum.Enum
                        : TuyaDeviceDataPointTypeEnum.String
                };
                if (property.TryGetValue("range", out value) && value is List<object> range)
                {
                    for (var i = 0; i < range.Count; i++)
                        dataPoint.Commands.Add(new TuyaDeviceDataPointCommand(range[i].ToString(), i, range[i].ToString(), i));
                }
                foreach (var rule in TuaDeviceDataPoints.DataPointRules ?? new List<Dictionary<string, object>>())
                {
                    if (!(rule.TryGetValue("code", out value) ? value.ToString() == dataPoint.Code
                        : rule.TryGetValue("type", out value) && value.ToString() == propertyType))
                        continue;
                    dataPoint.ApplyRule(rule);
                }
                if (!dataPoints.Contains(dataPoint.DataPointIndex))
                    dataPoints.Add(dataPoint);
            }
        }

        /// <summary>A rule gives what the schema lacks: the type, a sort order, commands.</summary>
        private void ApplyRule(Dictionary<string, object> rule)
        {
            if (rule.TryGetValue("dataPointType", out var value))
                DataPointType = Enum.Parse<TuyaDeviceDataPointTypeEnum>(value.ToString());
            if (rule.TryGetValue("sortOrder", out value))
                SortOrder = Convert.ToInt32(value);
            if (rule.TryGetValue("commands", out value))
            {
                Commands.Clear();
                Commands.AddRange(((List<Dictionary<string, object>>)value).Select((command, i) => new TuyaDeviceDataPointCommand(
                    command["name"].ToString(), Convert.ToInt32(command["value"]), command.TryGetValue("data", out var data) ? data?.ToString() : null, i)));
            }
        }

        /// <summary>Takes a reported value in its .NET string form ("True", "128", "white").</summary>
        internal (bool, object, object) ProcessUpdate(TuyaDevice tuyaDevice, string value)
        {
            object newValue;
            switch (DataPointType)
            {
                case TuyaDeviceDataPointTypeEnum.Boolean:
                    newValue = bool.Parse(value);
                    break;
                case TuyaDeviceDataPointTypeEnum.Value:
                    newValue = long.Parse(value);
                    break;
                default:
                    newValue = value;
                    break;
            }
            var oldValue = Value;
            Value = newValue;
            // A pending number of any numeric type matches the long that a reported value becomes.
            if (Equals(ValueToSend, newValue) || newValue is long number
                && Type.GetTypeCode(ValueToSend?.GetType()) is >= TypeCode.SByte and <= TypeCode.Decimal && Convert.ToDecimal(ValueToSend) == number)
                ValueToSend = null;
            return (!Equals(oldValue, newValue), oldValue, newValue);
        }

        /// <summary>(a value waits to be sent, the current value, the value to send).</summary>
        internal (bool, object, object) GetChange(TuyaDevice tuyaDevice)
        {
            return (ValueToSend != null, Value, ValueToSend ?? Value);
        }
    }
}
