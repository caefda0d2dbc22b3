// スタブ: Windows Runtime の Bluetooth LE API と測定デバイスの代替
//
// Stand-in, not the real API: Windows and the device are not on this machine. It holds only the
// members that BleDevice calls. The advertised devices are the lines of the text file that the
// environment variable BLE_DEVICES names (one advertised name a line, read again on every
// enumeration). The device answers every frame written to it with an ACK frame that carries the
// same data, sent back as notifications of at most 20 bytes.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DP_GARMERIO;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>
    /// バイト列を保持するバッファ
    /// </summary>
    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] pValue)
        {
            Bytes = pValue;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    /// <summary>
    /// バッファへの書き込み
    /// </summary>
    public class DataWriter
    {
        private List<byte> bytes = new List<byte>();

        public void WriteBytes(byte[] pValue)
        {
            bytes.AddRange(pValue);
        }

        public IBuffer DetachBuffer()
        {
            IBuffer ret = new ByteBuffer(bytes.ToArray());
            bytes.Clear();
            return ret;
        }
    }

    /// <summary>
    /// バッファからの読み出し
    /// </summary>
    public class DataReader
    {
        private byte[] bytes;
        private int readPos = 0;

        public static DataReader FromBuffer(IBuffer pBuffer)
        {
            // This stub can only read a ByteBuffer made by its own DataWriter; any other IBuffer
            // throws InvalidCastException. Windows reads any IBuffer.
            return new DataReader { bytes = ((ByteBuffer)pBuffer).Bytes };
        }

        public void ReadBytes(byte[] pValue)
        {
            Array.Copy(bytes, readPos, pValue, 0, pValue.Length);
            readPos += pValue.Length;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    /// <summary>
    /// 広告中のデバイスの情報
    /// </summary>
    public class DeviceInformation
    {
        private const string ID_PREFIX = "BluetoothLE#";
        private const string DEVPKEY_Device_ContainerId = "System.Devices.ContainerId";

        public string Name { get; private set; }
        public string Id { get; private set; }
        public IReadOnlyDictionary<string, object> Properties { get; private set; }

        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string pSelector)
        {
            return FindAllAsync(pSelector, new string[0]);
        }

        /// <summary>
        /// The stub ignores pSelector and pProperties and fills in only the container id, whereas
        /// Windows filters by the selector and returns the properties that were asked for.
        /// </summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string pSelector, IEnumerable<string> pProperties)
        {
            // Every listed device offers the service that the selector names; its container id is
            // its name.
            IReadOnlyList<DeviceInformation> ret = AdvertisedNames().Select(name => new DeviceInformation {
                Name = name,
                Id = ID_PREFIX + name,
                Properties = new Dictionary<string, object> { { DEVPKEY_Device_ContainerId, name } }
            }).ToList();
            return Task.FromResult(ret);
        }

        /// <summary>
        /// 広告中のデバイス名（BLE_DEVICES が指すファイルの空行以外の各行）
        /// </summary>
        internal static List<string> AdvertisedNames()
        {
            string path = Environment.GetEnvironmentVariable("BLE_DEVICES");
            if (path == null || File.Exists(path) == false)
            {
                return new List<string>();
            }
            return File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        }

        internal static string NameFromId(string pId)
        {
            return pId.Substring(ID_PREFIX.Length);
        }
    }
}

namespace Windows.Devices.Enumeration.Pnp
{
    public enum PnpObjectType
    {
        DeviceContainer
    }

    /// <summary>
    /// デバイスコンテナ（接続状態）
    /// </summary>
    public class PnpObject
    {
        private const string DEVPKEY_DeviceContainer_IsConnected = "System.Devices.Connected";

        public IReadOnlyDictionary<string, object> Properties { get; private set; }

        public static Task<PnpObject> CreateFromIdAsync(PnpObjectType pType, string pId, IEnumerable<string> pProperties)
        {
            // A device stays connected while it is listed.
            bool connected = DeviceInformation.AdvertisedNames().Contains(pId);
            return Task.FromResult(new PnpObject {
                Properties = new Dictionary<string, object> { { DEVPKEY_DeviceContainer_IsConnected, connected } }
            });
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify
    }

    public enum GattWriteOption
    {
        WriteWithoutResponse
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; private set; }

        internal GattValueChangedEventArgs(IBuffer pValue)
        {
            CharacteristicValue = pValue;
        }
    }

    /// <summary>
    /// デバイスのサービス
    /// </summary>
    public class GattDeviceService : IDisposable
    {
        private readonly string deviceName;
        private readonly Dictionary<Guid, GattCharacteristic> characteristics = new Dictionary<Guid, GattCharacteristic>();

        private GattDeviceService(string pDeviceName)
        {
            deviceName = pDeviceName;
        }

        /// <summary>
        /// The stub returns a plain prefix plus the UUID, which FindAllAsync ignores. Windows
        /// returns an AQS query string.
        /// </summary>
        public static string GetDeviceSelectorFromUuid(Guid pServiceUuid)
        {
            return "GattService#" + pServiceUuid;
        }

        public static Task<GattDeviceService> FromIdAsync(string pId)
        {
            return Task.FromResult(new GattDeviceService(DeviceInformation.NameFromId(pId)));
        }

        /// <summary>
        /// In this stub every UUID gets a characteristic, which is created on the first request and
        /// reused afterwards. Windows returns an empty list when the service has no characteristic
        /// with that UUID.
        /// </summary>
        public IReadOnlyList<GattCharacteristic> GetCharacteristics(Guid pUuid)
        {
            lock (characteristics)
            {
                GattCharacteristic characteristic;
                if (characteristics.TryGetValue(pUuid, out characteristic) == false)
                {
                    characteristic = new GattCharacteristic(this);
                    characteristics.Add(pUuid, characteristic);
                }
                return new List<GattCharacteristic> { characteristic };
            }
        }

        internal bool IsListed()
        {
            return DeviceInformation.AdvertisedNames().Contains(deviceName);
        }

        internal List<GattCharacteristic> Notifying()
        {
            lock (characteristics)
            {
                return characteristics.Values.Where(c => c.notify).ToList();
            }
        }

        public void Dispose()
        {
            lock (characteristics)
            {
                foreach (GattCharacteristic characteristic in characteristics.Values)
                {
                    characteristic.notify = false;
                }
            }
        }
    }

    /// <summary>
    /// キャラクタリスティック（書き込まれた電文にデバイスがACKで応答する）
    /// </summary>
    public class GattCharacteristic
    {
        // 通知1回分のデータ番号の後のバイト数
        private const int NOTIFY_DATA_SIZE = 19;

        private readonly GattDeviceService service;
        internal volatile bool notify = false;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal GattCharacteristic(GattDeviceService pService)
        {
            service = pService;
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue pValue)
        {
            if (service.IsListed() == false)
            {
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            }
            notify = pValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer pValue, GattWriteOption pOption)
        {
            if (service.IsListed() == false)
            {
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            }

            // Byte 0 is the sequence number, then header, length (2), command, data and CRC (2).
            byte[] written = ((ByteBuffer)pValue).Bytes;
            byte[] data = new byte[written.Length - 7];
            Array.Copy(written, 5, data, 0, data.Length);
            byte[] answer = ClsCommand.GetSendCommand(ClsCommand.COMMAND_ACK, data);

            Task.Run(() => {
                for (int i = 0; i * NOTIFY_DATA_SIZE < answer.Length; i++)
                {
                    int len = Math.Min(NOTIFY_DATA_SIZE, answer.Length - i * NOTIFY_DATA_SIZE);
                    byte[] notification = new byte[len + 1];
                    notification[0] = (byte)i;
                    Array.Copy(answer, i * NOTIFY_DATA_SIZE, notification, 1, len);
                    foreach (GattCharacteristic characteristic in service.Notifying())
                    {
                        characteristic.ValueChanged?.Invoke(characteristic, new GattValueChangedEventArgs(new ByteBuffer(notification)));
                    }
                }
            });
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }
}
