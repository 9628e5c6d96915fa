/*
 * Keeps a cache of devices keyed by id, built from a cloud device list or from local network
 * beacons. The cache can be saved to and restored from a binary stream. SyncDevices reconciles the
 * cache with the cloud list: it drops devices that have been silent for over a day, creates new
 * ones and refreshes keys and online flags. Product and device info requests are shared through
 * per-key task tables, so concurrent callers await one cloud call, and results go into plain
 * dictionaries that are saved with the devices. Nested locks always take idToDevice first and then
 * deviceInfos or productInfos.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

using Newtonsoft.Json;

using TuyaSmart.Cloud.Model;
using TuyaSmart.Util;

namespace TuyaSmart.Device
{
    public class TuyaDevices : IDisposable
    {
        /// <summary>
        /// Holds the cleanup delegate built in the private constructor. Dispose hands its work to
        /// it.
        /// </summary>
        [NonSerialized]
        readonly DisposeService<TuyaDevices> DisposeService;

        public TuyaClient TuyaClient { get; private set; }
        public TuyaNetwork TuyaNetwork { get; private set; }

        #region unserialized values
        /// <summary>
        /// Each entry is the pending or finished cloud request for one key. Callers that ask for
        /// the same key get the same task. A failed or null result is removed from the table by
        /// ResultOrForget, so a later call asks the cloud again.
        /// </summary>
        [NonSerialized]
        Dictionary<string, Task<Dictionary<string, object>>> productInfosTasks; // products, stored by productKey
        [NonSerialized]
        Dictionary<string, Task<Dictionary<string, object>>> deviceInfosTasks; // device infos, stored by gwId
        #endregion

        /// <summary>
        /// The list events are raised with this collection as sender. DeviceChangedEvent and
        /// DeviceConnectionChangedEvent are raised with the device as sender and run on the thread
        /// pool.
        /// </summary>
        public event EventHandler<ICollection<string>> DevicesAdded;
        public event EventHandler<ICollection<string>> DevicesRemoved;
        /// <summary>
        /// The tuple's bool is true when a sync added or removed at least one id. The string is the
        /// raw JSON that the sync used.
        /// </summary>
        public event EventHandler<Tuple<bool, string>> DevicesSynchronized;
        /// <summary>
        /// Carries the failure count after it has been incremented. For example, the first failure
        /// passes 1.
        /// </summary>
        public event EventHandler<long> DevicesSynchronizationFailed;
        public event EventHandler<ICollection<string>> DevicesLoaded;
        public event EventHandler<IList<Tuple<int, object, object>>> DeviceChangedEvent;
        public event EventHandler<bool> DeviceConnectionChangedEvent;

        /// <summary>
        /// The main device table, and also the lock that guards all device membership changes.
        /// </summary>
        Dictionary<string, TuyaDevice> idToDevice;
        /// <summary>
        /// These two info tables are saved and loaded together with idToDevice. The request tasks
        /// read them before calling the cloud, so a restored cache can avoid network requests.
        /// </summary>
        Dictionary<string, Dictionary<string, object>> deviceInfos; // device infos, stored by gwId
        Dictionary<string, Dictionary<string, object>> productInfos; // products, stored by productKey

        public long SyncronizationSuccessCount { get; private set; }
        public long SyncronizationFailureCount { get; private set; }

        public bool AutoCreateDevices { get; set; }

        /// <summary>
        /// In SyncDevices, a device missing from the cloud list is dropped only if its last status
        /// update is older than this one-day span.
        /// </summary>
        static readonly TimeSpan TuyaDeviceTimeoutTime = TimeSpan.FromDays(1);

        /// <summary>
        /// Written as the first object of a saved stream. LoadDevices rejects a stream whose first
        /// value differs.
        /// </summary>
        public readonly long serialVersionUID = 1004L;

        /// <summary>                                             
        /// constructor (Private, used internally for serialization)
        /// </summary>
        private TuyaDevices()
        {
            // The cleanup disposes the client, waits for every outstanding info request, disposes
            // the network and then drops all tables. Errors from the awaited tasks are swallowed
            // so cleanup still finishes.
            DisposeService = new DisposeService<TuyaDevices>(this, ps =>
            {
                if (TuyaClient != null)
                {
                    TuyaClient.Dispose();
                }

                foreach (var infoTask in productInfosTasks.Values)
                {
                    try
                    {
                        infoTask.Wait();
                    }
                    catch
                    {
                        // ignore errors waiting on tasks when the task is being destroyed
                    }
                }

                foreach (var infoTask in deviceInfosTasks.Values)
                {
                    try
                    {
                        infoTask.Wait();
                    }
                    catch
                    {
                        // ignore errors waiting on tasks when the task is being destroyed
                    }
                }

                TuyaClient = null;
                if (TuyaNetwork != null)
                {
                    TuyaNetwork.Dispose();
                }
                TuyaNetwork = null;
                productInfosTasks = null;
                deviceInfosTasks = null;
                idToDevice = null;
                deviceInfos = null;
                productInfos = null;
            }, null);
            // The tables are created here and not at their declarations. This gives both
            // constructors the same empty state before any sync or load.
            productInfosTasks = new Dictionary<string, Task<Dictionary<string, object>>>();
            deviceInfosTasks = new Dictionary<string, Task<Dictionary<string, object>>>();
            idToDevice = new Dictionary<string, TuyaDevice>();
            deviceInfos = new Dictionary<string, Dictionary<string, object>>();
            productInfos = new Dictionary<string, Dictionary<string, object>>();
            SyncronizationSuccessCount = 0;
            SyncronizationFailureCount = 0;
            AutoCreateDevices = false;
        }

        /// <summary>                                             
        /// constructor 
        /// </summary>
        /// <param name="tuyaClient"> TuyaClient with account details</param>
        public TuyaDevices(TuyaClient tuyaClient) : this()
        {
            // The client has to be set before the network is created, because the network receives
            // this instance and may use it.
            TuyaClient = tuyaClient;
            TuyaNetwork = new TuyaNetwork(this);
        }

        #region IDisposable Support
        /// <summary>
        /// Forwards to DisposeService, which owns the cleanup delegate set up in the private
        /// constructor.
        /// </summary>
        public void Dispose()
        {
            DisposeService.Dispose(true);
        }
        #endregion
        #region devices management methods
        /// <summary>
        /// This method serializes data that represent the state of TuyaDevices instance to the stream.
        /// This data includes Tuya devices info but does not include Tuya client or network info.
        /// </summary>
        /// <param name="saveToStream"> a writable stream </param>
        /// <returns> the number of devices that were saved, or -1 in case of error</returns>
        public int SaveDevices(Stream saveToStream)
        {
            try
            {
                IFormatter formatter = new BinaryFormatter();
                // The order of the objects is fixed: version, device table, device infos, product
                // infos. LoadDevices reads them back in exactly this order. The device lock is
                // held throughout so the count returned matches what was written.
                lock (idToDevice)
                {
                    formatter.Serialize(saveToStream, serialVersionUID);
                    formatter.Serialize(saveToStream, idToDevice);
                    lock (deviceInfos)
                    {
                        formatter.Serialize(saveToStream, deviceInfos);
                    }
                    lock (productInfos)
                    {
                        formatter.Serialize(saveToStream, productInfos);
                    }
                    return idToDevice.Count;
                }
            }
            catch (Exception ex)
            {
                // On any serialization or stream error, the error is printed and -1 is returned.
                // Anything already written to the stream stays there.
                Console.WriteLine("Exception saving cache: " + ex.Message + " " + ex.StackTrace);
            }
            return -1;
        }

        /// <summary>
        /// This method deserializes data from the stream to the values of the current TuyaDevices instance.
        /// This data includes Tuya devices info but does not include Tuya client or network info.
        /// </summary>
        /// <param name="loadFromStream"> readable stream </param>
        /// <returns> List of loaded device.id's value, or null in case of error</returns>
        public List<string> LoadDevices(Stream loadFromStream)
        {
            try
            {
                IFormatter formatter = new BinaryFormatter();
                // The StreamingContext carries this instance, so deserialization callbacks of the
                // cached types can reach their owner.
                formatter.Context = new StreamingContext(StreamingContextStates.Persistence, this);
                // The binder limits which types the stream may name. Any other type makes
                // Deserialize throw, and the catch below turns that into a null return.
                formatter.Binder = new CacheBinder();
                List<string> loadedIds = new List<string>();
                lock (idToDevice)
                {
                    // If the first object is not a boxed long, the cast throws. If it is a long
                    // other than 1004, a SerializationException is thrown. Both cases end in the
                    // catch and return null.
                    if ((long)formatter.Deserialize(loadFromStream) != serialVersionUID)
                    {
                        throw new SerializationException("Version mistmatch");
                    }
                    // All three tables are read into temporaries before any live table is touched.
                    // A stream that fails partway therefore leaves the current cache unchanged.
                    var idToDeviceTemp = (Dictionary<string, TuyaDevice>)formatter.Deserialize(loadFromStream);
                    var deviceInfosTemp = (Dictionary<string, Dictionary<string, object>>)formatter.Deserialize(loadFromStream);
                    var productInfosTemp = (Dictionary<string, Dictionary<string, object>>)formatter.Deserialize(loadFromStream);
                    idToDevice.ClearAndAddRange(idToDeviceTemp);
                    lock (deviceInfos)
                    {
                        deviceInfos.ClearAndAddRange(deviceInfosTemp);
                    }
                    lock (productInfos)
                    {
                        productInfos.ClearAndAddRange(productInfosTemp);
                    }

                    foreach (TuyaDevice device in idToDevice.Values)
                    {
                        // Deserialized devices need their owner set again here before they are
                        // used.
                        device.TuyaDevices = this;
                        loadedIds.Add(device.Id);
                    }
                }
                // DevicesLoaded and the monitoring pass run only when at least one device was
                // restored. An empty cache returns an empty list, not null.
                if (loadedIds.Count > 0)
                {
                    DevicesLoaded?.Invoke(this, loadedIds);
                    
                    // enable monitoring
                    lock (idToDevice)
                    {
                        foreach (TuyaDevice device in idToDevice.Values)
                        {
                            device.CheckMonitoring();
                        }
                    }
                }
                return loadedIds;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception loading cache: " + ex.Message + " " + ex.StackTrace);
            }
            return null;
        }
        #endregion
        

        /// <summary>                                             
        /// Get Tuya device from cache by Id</summary>
        /// <param name="Id">A per device unique identificator.</param>
        public TuyaDevice GetDeviceById(string Id)
        {
            // Returns null for an unknown id instead of throwing.
            lock (idToDevice)
            {
                if (idToDevice.ContainsKey(Id))
                    return idToDevice[Id];
                else
                    return null;
            }
        }

        /// <summary>
        /// This method returns the current ids of the devices as an ISet object
        /// </summary>
        public ISet<string> GetDeviceIds()
        {
            lock (idToDevice)
            {
                // Returns a copy, so callers can iterate it without holding the lock while other
                // threads change the table.
                return new HashSet<string>(idToDevice.Keys);
            }
        }

        /// <summary>
        /// This method returns the number of the devices currently in the device list
        /// </summary>
        public int GetDeviceCount()
        {
            lock (idToDevice)
            {
                return idToDevice.Keys.Count;
            }
        }
        #region Internal helpers

        /// <summary>
        /// Like GetDeviceIds, this returns a snapshot set of the device objects taken under the
        /// lock.
        /// </summary>
        internal ISet<TuyaDevice> GetDevices()
        {
            lock (idToDevice)

            {
                return new HashSet<TuyaDevice>(idToDevice.Values);
            }
        }

        /// <summary>
        /// This method makes a request for the info on all the user's devices
        /// with the info saved in the TuyaClient object.
        /// If the request is successful, method refreshes the list of the TuyaDevice objects 
        /// cached in this TuyaDevices object.
        /// </summary>
        public async Task<(bool success, int oldCount, int newCount, int removedCount, long synccessCount, string rawJson)> SyncDevices()
        {
            // If this request fails, the method returns without raising
            // DevicesSynchronizationFailed and without incrementing the failure count. The other
            // two failure paths do both.
            var cloudResponse = await TuyaClient.GetDeviceList().ConfigureAwait(false);
            if (!cloudResponse.IsSuccessful())
            {
                return (false, GetDeviceIds().Count, 0, 0, SyncronizationSuccessCount, cloudResponse.GetRawJson());
            }

            Console.WriteLine("Device list request successful");
            // The result is cast directly to a dictionary. A successful response with another
            // result shape throws InvalidCastException out of the returned task.
            var dataobj = (Dictionary<string, object>)cloudResponse.GetResult();

            return await SyncDevices(dataobj, cloudResponse.GetRawJson()).ConfigureAwait(false);
        }

        /// <summary>
        /// This method parses the info on the user's devices
        /// provided as a serialized JSON,
        /// and refreshes the list of the TuyaDevice objects 
        /// cached in this TuyaDevices object.
        /// </summary>
        /// <param name="rawJson">Serialized JSON with the info on the user's devices</param>
        public async Task<(bool success, int oldCount, int newCount, int removedCount, long synccessCount, string rawJson)> SyncDevices(string rawJson)
        {
            // Null, empty or whitespace input counts as a failed sync. The failure event receives
            // the incremented count and the tuple reports the current device count.
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                DevicesSynchronizationFailed?.Invoke(this, ++SyncronizationFailureCount);
                return (false, GetDeviceIds().Count, 0, 0, SyncronizationSuccessCount, rawJson);
            }
            // Invalid JSON makes the Newtonsoft call throw. That exception is not caught here.
            var dataobj = TuyaClient.ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(rawJson));
            if (dataobj == null || dataobj.Count == 0)
            {
                DevicesSynchronizationFailed?.Invoke(this, ++SyncronizationFailureCount);
                return (false, GetDeviceIds().Count, 0, 0, SyncronizationSuccessCount, rawJson);
            }

            return await SyncDevices(dataobj, rawJson).ConfigureAwait(false);
        }

        async Task<(bool success, int oldCount, int newCount, int removedCount, long synccessCount, string rawJson)> SyncDevices(Dictionary<string, object> deviceList, string rawJson)
        {
            Console.WriteLine("SyncDevices starting...");
            // The payload must have a "devices" entry. Without it the sync fails and no table is
            // changed.
            if (!deviceList.ContainsKey("devices"))
            {
                DevicesSynchronizationFailed?.Invoke(this, ++SyncronizationFailureCount);
                return (false, GetDeviceIds().Count, 0, 0, SyncronizationSuccessCount, rawJson);
            }

            // The table is dynamic so that later lookups such as cloudDevices[id]["localKey"] are
            // converted to the device's property types at run time.
            dynamic cloudDevices = CloudDeviceListToDictionary(deviceList["devices"], "devId");
            HashSet<string> newIds = new HashSet<string>(cloudDevices.Keys);
            ISet<string> oldIds = GetDeviceIds();

            // Set difference in both directions. For example, with cached ids {A, B} and cloud ids
            // {B, C}, C is new and A is missing from the cloud.
            var idsMissingFromDeviceInfo = newIds.Except(oldIds).ToList();
            var idsMissingFromCloud = oldIds.Except(newIds).ToList();

            if (idsMissingFromCloud.Count > 0)
            {
                lock (idToDevice)
                {
                    // The loop iterates a copy because entries are removed from
                    // idsMissingFromCloud inside it. GetDeviceById takes the same lock again,
                    // which is allowed because Monitor locks are re-entrant.
                    foreach (var deviceId in idsMissingFromCloud.ToList())
                    {
                        // With the one-day timeout, a device last updated 30 hours ago is disposed
                        // and removed. One updated 2 hours ago is kept and dropped from the
                        // removed list.
                        if (idToDevice.ContainsKey(deviceId) && DateTime.UtcNow - idToDevice[deviceId].LastStatusUpdateTime > TuyaDeviceTimeoutTime)
                        {
                            GetDeviceById(deviceId)?.Dispose();
                            idToDevice.Remove(deviceId);
                        }
                        else
                        {
                            idsMissingFromCloud.Remove(deviceId); // kept, so not removed
                        }
                    }
                }
                // DevicesRemoved is raised only when at least one device was actually removed.
                if (idsMissingFromCloud.Count > 0)
                {
                    DevicesRemoved?.Invoke(this, idsMissingFromCloud);
                }
            }

            if (idsMissingFromDeviceInfo.Count > 0)
            {
                lock (idToDevice)
                {
                    foreach (var deviceId in idsMissingFromDeviceInfo)
                    {
                        // A device with this id may already be present, for example one added from
                        // a beacon. In that case no second device is created.
                        if (!idToDevice.ContainsKey(deviceId))
                        {
                            // CreateDeviceFromCloud returns null instead of throwing when
                            // construction fails. Such ids are left out of the table.
                            TuyaDevice device = CreateDeviceFromCloud(cloudDevices[deviceId]);
                            if (device != null)
                            {
                                idToDevice.Add(deviceId, device);
                            }
                        }
                    }
                }

                DevicesAdded?.Invoke(this, idsMissingFromDeviceInfo);
            }

            // Product ids are collected from every cached device, not only the new ones. The set
            // removes duplicates, so each product is requested once per sync.
            HashSet<string> cloudProductIds = new HashSet<string>();
            lock (idToDevice)
            {
                foreach (var device in idToDevice)
                {
                    cloudProductIds.Add(device.Value.ProductId);
                }
            }

            foreach (var productId in cloudProductIds)
            {
                // Products are awaited one after another, outside the lock, because a lock cannot
                // span an await. A product already in productInfos resolves without a cloud call.
                await GetProductInfo(productId).ConfigureAwait(false);
            }

            lock (idToDevice)
            {
                foreach (var device in idToDevice)
                {
                    // Devices kept by the timeout rule but absent from the cloud list keep their
                    // old key and online flag.
                    if (!cloudDevices.ContainsKey(device.Key))
                    {
                        continue;
                    }
                    device.Value.LocalKey = cloudDevices[device.Key]["localKey"];
                    device.Value.IsMqttOnline = cloudDevices[device.Key]["isOnline"];
                    lock (deviceInfos)
                    {
                        // The cloud entry replaces the stored device info, so a later save
                        // includes the refreshed data.
                        deviceInfos[device.Key] = cloudDevices[device.Key];
                    }
                }
            }

            Console.WriteLine("SyncDevices invoking event");
            DevicesSynchronized?.Invoke(this, new Tuple<bool, string>(idsMissingFromDeviceInfo.Count > 0 || idsMissingFromCloud.Count > 0, rawJson));
            Console.WriteLine("SyncDevices completed");
            // The pre-increment returns the new success count. The tuple holds the old count, the
            // number of new ids, the number of removed ids, that count and the raw JSON.
            return (true, oldIds.Count, idsMissingFromDeviceInfo.Count, idsMissingFromCloud.Count, ++SyncronizationSuccessCount, rawJson);
        }

        Dictionary<string, Dictionary<string, object>> CloudDeviceListToDictionary(object data, string key)
        {
            Dictionary<string, Dictionary<string, object>> result = new Dictionary<string, Dictionary<string, object>>();
            // Only a list of dictionaries is accepted. Any other shape produces an empty result,
            // and the caller then treats every cached id as missing from the cloud.
            if (data is List<Dictionary<string, object>> cloudDevicesList)
            {
                foreach (Dictionary<string, object> deviceData in cloudDevicesList)
                {
                    if (deviceData.ContainsKey(key))
                    {
                        // The dynamic cast means Add is bound at run time, so a non-string id
                        // value throws. A repeated id also makes Add throw, and SyncDevices does
                        // not catch this.
                        result.Add((dynamic)deviceData[key], deviceData);
                    }
                }
            }
            return result;
        }
        #endregion


        #region TuyaNetwork helpers
        /// <summary>
        /// This method creates a new TuyaDevice object based on the Dictionary
        /// with devInfo fields received from the local network,
        /// completed with the product info and the device info from the cloud.
        /// If the device is already present here, the existing one is returned.
        /// </summary>
        /// <param name="beacon">devInfo fields from the local network</param>
        /// <param name="ipAddress">ipAddress of the device</param>
        internal async Task<TuyaDevice> CreateDeviceFromBeacon(Dictionary<string, object> beacon, string ipAddress)
        {
            // A beacon without any of ip, gwId, productKey or version yields null. No request is
            // made.
            if (!requiredBeaconData.IsSubsetOf(beacon.Keys))
            {
                return null;
            }
            dynamic gwId = beacon["gwId"];
            string productKey = beacon["productKey"].ToString();
            string version = beacon["version"].ToString();

            // The id is checked again after each await, because another caller may have added the
            // same gwId while this one was waiting.
            lock (idToDevice)
            {
                if (idToDevice.ContainsKey(gwId))
                {
                    return idToDevice[gwId];
                }
            }

            // A null product or device info result ends the attempt with null. The failed request
            // has already been taken out of its task table, so the next beacon tries again.
            Dictionary<string, object> productInfo = await GetProductInfo(productKey).ConfigureAwait(false);

            if (productInfo == null)
            {
                return null;
            }

            lock (idToDevice)
            {
                if (idToDevice.ContainsKey(gwId))
                {
                    return idToDevice[gwId];
                }
            }

            Dictionary<string, object> deviceInfo = await GetDeviceInfo(gwId).ConfigureAwait(false);

            if (deviceInfo == null)
            {
                return null;
            }

            TuyaDevice device;
            // The final check and the insert happen under one lock, so only one device per gwId
            // ends up in the table. A racing caller gets the stored device.
            lock (idToDevice)
            {
                if (idToDevice.ContainsKey(gwId))
                {
                    return idToDevice[gwId];
                }

                device = CreateDeviceFromBeaconInfo(productInfo, deviceInfo, version, ipAddress);

                if (device != null)
                {
                    idToDevice[gwId] = device;
                }
            }

            if (device != null)
            {
                // Raised outside the lock, and only for a device this call actually created.
                DevicesAdded?.Invoke(this, new HashSet<string>() { gwId });
            }

            return device;
        }
        #endregion

        #region helpers
        internal void InvokeDeviceChanged(TuyaDevice device, IList<Tuple<int, object, object>> DataPointsChanged)
        {
            if (DeviceChangedEvent != null)
            {
                // Handlers run on a thread-pool task, so the device's caller is not blocked.
                // Exceptions thrown by handlers stay inside that task.
                Task.Run(() => DeviceChangedEvent(device, DataPointsChanged));
            }
        }

        internal void InvokeConnectionChanged(TuyaDevice device)
        {
            if (DeviceConnectionChangedEvent != null)
            {
                // IsConnected is read inside the task, when it runs, not at the moment this method
                // is called.
                Task.Run(() => DeviceConnectionChangedEvent(device, device.IsConnected));
            }
        }

        Task<Dictionary<string, object>> GetProductInfo(string productKey)
        {
            if (string.IsNullOrWhiteSpace(productKey))
            {
                return null;
            }

            // The first caller for a key creates and stores the request task. Later callers get
            // that same task until ResultOrForget removes it.
            lock (productInfosTasks)
            {
                if (productInfosTasks.ContainsKey(productKey))
                {
                    return productInfosTasks[productKey];
                }

                var newTask = RequestProductInfoTask(productKey);
                productInfosTasks[productKey] = newTask;
                // UpdateProductInfos is started without being awaited. When the task ends it
                // stores the result or forgets the task. If the task is already complete, it runs
                // inline while this lock is held, which works because Monitor locks are
                // re-entrant.
                UpdateProductInfos(productKey, newTask);
                var result = productInfosTasks[productKey];
                if (result == null)
                {
                    productInfosTasks.Remove(productKey);
                }
                return result;
            }
        }

        async Task<Dictionary<string, object>> RequestProductInfoTask(string productKey)
        {
            // A product already in the saved product table is returned without a cloud call.
            lock (productInfos)
            {
                if (productInfos.ContainsKey(productKey))
                {
                    return productInfos[productKey];
                }
            }

            var cloudResponse = await TuyaClient.GetDeviceReferenceInfoList(productKey).ConfigureAwait(false);
            var productInfoResult = cloudResponse.GetResult() as List<Dictionary<string, object>>;
            // Takes the first entry of the list result. A non-list result or an empty list gives
            // null.
            return productInfoResult?.FirstOrDefault();
        }

        async Task UpdateProductInfos(string productKey, Task<Dictionary<string, object>> task)
        {
            // A null result leaves productInfos untouched, so a known product is never overwritten
            // with null.
            var result = await ResultOrForget(task, productInfosTasks, productKey).ConfigureAwait(false);
            if (result == null)
            {
                return;
            }
            lock (productInfos)
            {
                productInfos[productKey] = result;
            }
        }

        Task<Dictionary<string, object>> GetDeviceInfo(string gwId)
        {
            if (string.IsNullOrWhiteSpace(gwId))
            {
                return null;
            }

            // Follows the same sharing scheme as GetProductInfo, keyed by gwId instead of product
            // key.
            lock (deviceInfosTasks)
            {
                if (deviceInfosTasks.ContainsKey(gwId))
                {
                    return deviceInfosTasks[gwId];
                }

                var result = RequestDeviceTask(gwId);
                deviceInfosTasks[gwId] = result;
                UpdateDeviceInfos(gwId, result);
                if (result == null)
                {
                    deviceInfosTasks.Remove(gwId);
                }
                return result;
            }
        }

        async Task<Dictionary<string, object>> RequestDeviceTask(string gwId)
        {
            lock (deviceInfos)
            {
                if (deviceInfos.ContainsKey(gwId))
                {
                    return deviceInfos[gwId];
                }
            }

            var cloudResponse = await TuyaClient.GetDeviceData(gwId).ConfigureAwait(false);
            // An unsuccessful response becomes null, and ResultOrForget then removes the task so a
            // later call retries.
            if (!cloudResponse.IsSuccessful())
            {
                return null;
            }

            return (Dictionary<string, object>)cloudResponse.GetResult();
        }

        async Task UpdateDeviceInfos(string gwId, Task<Dictionary<string, object>> task)
        {
            var result = await ResultOrForget(task, deviceInfosTasks, gwId).ConfigureAwait(false);
            if (result == null)
            {
                return;
            }
            lock (deviceInfos)
            {
                deviceInfos[gwId] = result;
            }
        }

        /// <summary>
        /// Awaits a cloud request of the caches. A failed or empty one (null) is taken out of the
        /// tasks, so that the next request asks the cloud again; the caller that awaits the task
        /// itself sees its error.
        /// </summary>
        static async Task<Dictionary<string, object>> ResultOrForget(Task<Dictionary<string, object>> task,
            Dictionary<string, Task<Dictionary<string, object>>> tasks, string key)
        {
            Dictionary<string, object> result = null;
            try
            {
                // A faulted task is treated like a null result. It is removed from the table,
                // while callers awaiting the task itself still see its exception.
                result = await task.ConfigureAwait(false);
            }
            catch
            {
                // seen by the caller that awaits the task
            }
            if (result == null)
            {
                lock (tasks)
                {
                    tasks.Remove(key);
                }
            }
            return result;
        }

        TuyaDevice CreateDeviceFromCloud(Dictionary<string, object> deviceInfo)
        {
            try
            {
                // Any exception from the device constructor is printed, and null is returned so
                // the caller can skip the device.
                return new TuyaDevice(this, deviceInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine("CreateDeviceFromCloud exception {0}", ex);
                return null;
            }
        }

        TuyaDevice CreateDeviceFromBeaconInfo(Dictionary<string, object> productInfo, Dictionary<string, object> deviceInfo, string version, string ipAddress)
        {
            try
            {
                return new TuyaDevice(this, productInfo, deviceInfo, version, ipAddress);
            }
            catch (Exception ex)
            {
                Console.WriteLine("CreateDeviceFromBeaconInfo exception {0}", ex);
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Lets LoadDevices read only the types that SaveDevices writes: this library's own,
        /// and the numbers, strings, dates and generic collections of the core library.
        /// </summary>
        sealed class CacheBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Passing true makes an unresolvable name throw instead of returning null.
                var type = Type.GetType(typeName + ", " + assemblyName, true);
                if (!IsCacheType(type))
                {
                    throw new SerializationException("Type not allowed in the device cache: " + type);
                }
                return type;
            }

            static bool IsCacheType(Type type)
            {
                // Arrays are judged by their element type. For example, a string array is allowed
                // because string is allowed.
                if (type.HasElementType)
                {
                    return IsCacheType(type.GetElementType());
                }
                // A generic type is allowed only if every type argument is allowed. For example,
                // Dictionary<string, TuyaDevice> passes, but a generic collection with a type
                // argument from outside the list is rejected.
                if (type.IsGenericType && !type.GetGenericArguments().All(IsCacheType))
                {
                    return false;
                }
                return type.Assembly == typeof(TuyaDevices).Assembly
                    || type.IsPrimitive || type == typeof(object) || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                    || type.IsGenericType && type.Namespace == "System.Collections.Generic" && type.Assembly == typeof(object).Assembly;
            }
        }

        #region singleton instance
        private static readonly Lazy<TuyaDevices> lazy =
            new Lazy<TuyaDevices>(() => new TuyaDevices());
        #endregion

        /// <summary>
        /// LoadDevices and SyncDevices do not use this set. CreateDeviceFromBeacon uses it to
        /// reject incomplete beacons before any lookup.
        /// </summary>
        private static readonly HashSet<string> requiredBeaconData = new HashSet<string> { "ip", "gwId", "productKey", "version" };
    }
}
