using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Hjson;
using Newtonsoft.Json;

namespace TuyaSmart.Device
{
    /// <summary>
    ///     Represents a command value for a <see cref="TuyaDeviceDataPoint" />
    /// </summary>
    [Serializable]
    public class TuyaDeviceDataPointCommand
    {
        /// <summary>
        /// Name of the command (e.g. "On", "Off")
        /// </summary>
        public string CommandName { get; private set; }
        /// <summary>
        /// Numeric command value (e.g. Zero (0)
        /// </summary>
        public int CommandValue { get; private set; }
        /// <summary>
        /// Data associated with the command - normally no data
        /// </summary>
        public string CommandData { get; private set; }
        /// <summary>
        /// Sort order - used for UI displays - ONLY USED FOR DATA POINTS - WHICH THEMSELVES HAVE THEIR OWN SORT ORDER
        /// </summary>
        public int SortOrder { get; private set; }

        internal TuyaDeviceDataPointCommand(string commandName, int commandValue, string commandData, int sortOrder)
        {
            CommandName = commandName ?? string.Empty;
            CommandValue = commandValue;
            CommandData = commandData ?? string.Empty;
            SortOrder = sortOrder;
        }

        /// <summary>
        ///     Hash code generation for the command
        /// </summary>
        /// <returns>hash code</returns>
        public override int GetHashCode()
        {
            return CommandName.GetHashCode() ^ CommandValue.GetHashCode(); //Sort order not relevant
        }

        /// <summary>
        ///     Determines the equality of this instance and another.
        /// </summary>
        /// <param name="obj">Other instance </param>
        /// <returns>
        ///     <c>true</c> if the specified <see cref="TuyaDeviceDataPointCommand" /> is equal to this instance; otherwise,
        ///     <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (GetType() != obj.GetType()) return false;
            // The type check above means the cast never yields null here.
            return Equals(obj as TuyaDeviceDataPointCommand); //Only command name and value matter
        }

        /// <summary>
        ///     Determines the equality of this instance and another.
        /// </summary>
        /// <param name="that">Other instance </param>
        /// <returns>
        ///     <c>true</c> if the specified <see cref="TuyaDeviceDataPointCommand" /> is equal to this instance; otherwise,
        ///     <c>false</c>.
        /// </returns>
        public bool Equals(TuyaDeviceDataPointCommand that)
        {
            //SortOrder does NOT matter for equality
            if (CommandName != that.CommandName) return false;
            // CommandData and SortOrder are ignored for equality. A null argument would throw.
            if (CommandValue != that.CommandValue) return false;
            return true;
        }
    }

    /// <summary>
    ///     Keyed collection of data points for a <see cref="TuyaDevice" />
    /// </summary>
    [Serializable]
    public class TuaDeviceDataPoints : KeyedCollection<int, TuyaDeviceDataPoint>
    {
        /// <summary>
        /// Rules load once per AppDomain from the embedded resource. On failure the exception is
        /// only logged and DataPointRules stays null.
        /// </summary>
        static TuaDeviceDataPoints()
        {
            try
            {
                using (var dataPoints = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream(@"TuyaSmart.Resources.DataPointRules.hjson"))
                {
                    // The Hjson is converted to JSON text first so Newtonsoft can deserialize it,
                    // then ExpandJson post-processes the rules.
                    DataPointRules = TuyaClient.ExpandJson(JsonConvert
                            .DeserializeObject<List<Dictionary<string, object>>>(HjsonValue.Load(dataPoints).ToString()));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception loading rules {0}",e);
            }
        }

        internal static List<Dictionary<string, object>> DataPointRules;

        /// <summary>
        /// Gets the key for the data point - here the 'index'
        /// </summary>
        /// <param name="item">data point</param>
        /// <returns>the index of the item</returns>
        protected override int GetKeyForItem(TuyaDeviceDataPoint item)
        {
            // Keyed by DataPointIndex, so two points with the same index cannot coexist; Add
            // throws on a duplicate key.
            return item.DataPointIndex;
        }

        /// <summary>
        /// Returns null, not an empty list, when nothing changed. Non-numeric keys and unknown
        /// indices are skipped. A null value in dps would throw at ToString.
        /// </summary>
        internal IList<Tuple<int, object, object>> ProcessUpdates(TuyaDevice tuyaDevice,Dictionary<string, object> dps)
        {
            List<Tuple<int, object, object>> ret = null;
            foreach (var kvp in dps)
            {
                if (!int.TryParse(kvp.Key, out var index))
                    continue;
                //Lets ignore the invalid updates
                if(Contains(index))
                {
                    // The value is passed as a string whatever its JSON type.
                    var (DidChange, fromValue, toValue) = this[index].ProcessUpdate(tuyaDevice, kvp.Value.ToString());
                    if (DidChange)
                    {
                        if (ret == null)
                            ret = new List<Tuple<int, object, object>>();
                        ret.Add(new Tuple<int, object, object>(index, fromValue, toValue));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Command data points are never reported. The result is null when nothing qualifies.
        /// </summary>
        internal IList<Tuple<int, object, object>> GetChanges(TuyaDevice tuyaDevice, TuyaDeviceApplyDataPointsEnum whichDataPoints)
        {
            List<Tuple<int, object, object>> ret = null;

            foreach (var tuyaDeviceDataPoint in this)
            {
                if (tuyaDeviceDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.Command)
                    continue;
                var (hasChange,priorValue,newValue) = tuyaDeviceDataPoint.GetChange(tuyaDevice);
                // Skips a point when GetChange's first flag is false, unless All was requested.
                if(!hasChange && whichDataPoints != TuyaDeviceApplyDataPointsEnum.All)
                    continue;
               if(ret == null)
                    ret = new List<Tuple<int, object, object>>();

               if (whichDataPoints != TuyaDeviceApplyDataPointsEnum.Changed)
               {
                   ret.Add(new Tuple<int, object, object>(tuyaDeviceDataPoint.DataPointIndex, priorValue, newValue));
               }
               else
               {
                   if (!Equals(priorValue, newValue))
                       ret.Add(new Tuple<int, object, object>(tuyaDeviceDataPoint.DataPointIndex, priorValue, newValue));
               }
            }


            return ret;

        }
    }
}
