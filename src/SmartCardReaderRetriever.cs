/*
 * Finds smart card readers by pairing two sources: devices of a fixed device class from system
 * enumeration, and reader names from the smart card service. Each reader is connected to in turn,
 * its interface type attribute is read, and the first unclaimed device whose bus-reported
 * description equals that text supplies the instance id, name and type. The required order is to
 * open the context, list readers, connect, read and disconnect for each reader, then release the
 * context. Readers that fail or match no device are skipped, so the result can be shorter than the
 * reader list.
 */
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;
using System;
using System.Collections.Generic;

namespace Torritix.TechHub.Plugins
{
    public class SmartCardReaderDataEx
    {
        public ItemId ItemId { get; init; }
        public DateTimeOffset CollectionTime { get; init; }
        public Torritix.TechHub.Datatypes.SmartCardReaderData Data { get; init; }
    }

    public interface ISmartCardReaderRetriever
    {
        /// <summary>
        /// Retrieves all the Smart Card Reader data information present in the system.
        /// </summary>
        /// <returns>The list of Smart Card Reader Data found </returns>
        List<SmartCardReaderDataEx> GetAllSmartCardReaderData();
    }

    public class SmartCardReaderRetriever : DebugExProperty, ISmartCardReaderRetriever
    {
        private readonly IDtpLog _log;
        /// <summary>
        /// Device class whose enumerated members form the candidate list that reader names are
        /// matched against.
        /// </summary>
        private const string SmartCardReaderGUID = "{50dd5230-ba8a-11d1-bf5d-0000f805f530}";
        /// <summary>
        /// A single wrapper holds both the context handle and the card handle, so calls on one
        /// retriever must not overlap.
        /// </summary>
        private readonly SmartCardReaderDll _smartCardReaderDll;

        public SmartCardReaderRetriever(IDtpLog log) : base(log)
        {
            _log = log;
            _smartCardReaderDll = new SmartCardReaderDll(log);
        }
        /// <summary>
        /// Retrieves all the Smart Card Reader data information present in the system.
        /// </summary>
        /// <returns>The list of Smart Card Reader Data found </returns>

        public List<SmartCardReaderDataEx> GetAllSmartCardReaderData()
        {
            var smartCardReaderList = new List<DeviceInformation>();
            DeviceEnumeration.GetAllDevInfoForClassGuid(SmartCardReaderGUID, smartCardReaderList);
            // The context is opened last, only once devices exist, so a failed enumeration leaves
            // nothing open to release.
            if ((smartCardReaderList == null) || (smartCardReaderList.Count == 0) || (!_smartCardReaderDll.EstablishContext()))
            {
                _log.Debug("No Smartcard Reader found");
                return null;
            }
            // The result is null when the query fails or the name buffer holds no names; the
            // context is then released before returning.
            string[] readerList = _smartCardReaderDll.ListReaders();
            if (readerList == null)
            {
                _smartCardReaderDll.ReleaseContext();
                _log.Debug("No Smartcard Reader found in ListReaders");
                return null;
            }
            // Reader count is only an upper bound, since skipped readers add nothing.
            List<SmartCardReaderDataEx> results = new(readerList.Length);
            foreach (string readerName in readerList)
            {
                // The same list is passed on each pass and matched entries are removed from it.
                // For example, two identical readers and two device entries with the same
                // description give the first reader the first entry and the second reader the
                // second.
                SmartCardReaderDataEx data = CreateSCReaderDataEx(smartCardReaderList, readerName);

                if (data == null)
                {
                    _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug("GetAllSmartCardReaderData: Fail to get this product " + readerName + " info, skip to next."); 
                    continue;
                }

                results.Add(data);
            }
            // Every reader has already been disconnected in the finally block of the helper, so
            // only the context is left to close.
            _smartCardReaderDll.ReleaseContext();
            return results;
        }

        /// <summary>
        /// Create one SmartCard Reader Data
        /// </summary>
        /// <param name="smartCardList">List of smartcards enumerated from system</param>
        /// <param name="readerName">Readername from system</param>
        /// <returns></returns>
        private SmartCardReaderDataEx CreateSCReaderDataEx(List<DeviceInformation> smartCardList, string readerName)
        {
            try
            {
                // Throwing here routes a failed connect through the catch, which logs it and
                // returns null.
                if (!_smartCardReaderDll.Connect(readerName))
                {
                    _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug("Unknown error during Connect to smart card reader " + readerName);
                    throw new NotSupportedException("Unknown error during Connect to smart card reader");
                }

                // This attribute serves both as the reported model and as the matching key; a
                // failed read yields an empty string.
                string model = _smartCardReaderDll.GetAttribute((uint)SmartCardReaderDll.SmartCardAttribute.VendorInterfaceType);
                string deviceInstanceId = String.Empty;
                string deviceType = String.Empty;
                string deviceName = String.Empty;

                foreach (var entryDeviceInformation in smartCardList)
                {
                    // Matching is by bus reported description only; the first entry with the same
                    // text wins and is taken out, so identical readers map to separate device entries.
                    if (String.Equals(entryDeviceInformation.BusReportedDeviceDesc, model, StringComparison.OrdinalIgnoreCase))
                    {
                        deviceInstanceId = entryDeviceInformation.DeviceId;
                        // Removing while iterating is allowed only because the loop breaks right
                        // after; without the break, the next step of the enumerator would throw.
                        smartCardList.Remove(entryDeviceInformation);
                        // The type is the text before the first backslash plus " Reader". For
                        // example, "USB\ABC\1" gives "USB Reader". An id without a backslash makes
                        // the range throw, and the catch then skips the reader.
                        deviceType = deviceInstanceId[..deviceInstanceId.IndexOf("\\")] + " Reader";
                        deviceName = entryDeviceInformation.Name;
                        break;
                    }
                }
                // we do not want this driver in a package as driver-as-device.
                if (deviceInstanceId == String.Empty)
                {
                    _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug($"{readerName} is not a Smart Card Reader, only a driver");
                    return null;
                }

                // Vendor attributes are read only after a match, while the card handle is still
                // connected.
                string manufacturer = _smartCardReaderDll.GetAttribute((uint)SmartCardReaderDll.SmartCardAttribute.VendorName);
                string serialNumber = _smartCardReaderDll.GetAttribute((uint)SmartCardReaderDll.SmartCardAttribute.VendorInterfaceSerialNumber);

                // The item id is the instance id with a "SmartCard_" prefix; the plugin filters on
                // this value.
                SmartCardReaderDataEx retrievedItem = new()
                {
                    ItemId = new ItemId("SmartCard_" + deviceInstanceId),
                    CollectionTime = DateTimeOffset.UtcNow,
                    Data = new Torritix.TechHub.Datatypes.SmartCardReaderData
                    {
                        Name = readerName,
                        DeviceName = deviceName,
                        DeviceInstanceId = deviceInstanceId,
                        DeviceDescription = readerName,
                        Manufacturer = manufacturer,
                        SerialNumber = serialNumber,
                        Model = model,
                        DeviceType = deviceType,
                    }
                };

                retrievedItem.Data.Capability.Add("CardReader");

                return retrievedItem;
            }
            catch (Exception e)
            {
                // Any failure, including a failed connect or a bad instance id, drops only this
                // reader.
                _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug($"{nameof(CreateSCReaderDataEx)}: An exception occurred while creating {nameof(SmartCardReaderDataEx)} : {e}");
                return null;
            }
            finally
            {
                // This runs on every path, including the early null return, so each Connect is
                // paired with a Disconnect before the next reader connects.
                _smartCardReaderDll.Disconnect();
            }
        }
    }
}
