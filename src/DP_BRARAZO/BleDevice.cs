/*
 * Implements a Bluetooth LE transport. A background loop scans every second for devices that offer
 * one GATT service, keeps those whose names carry a fixed prefix, and reports the serial numbers
 * that appeared or disappeared to a listener. OpenAsync turns a serial number from the last scan
 * into a device id, binds the write and read characteristics, turns on notifications with retries,
 * checks the link and then starts a loop that watches the connection. Each incoming notification
 * is a sequence byte followed by payload; pieces are put back together in one shared buffer under
 * a lock and passed on as a whole command once the header's length is reached. A scan must have
 * found the device before OpenAsync, and Close stops the watch loop.
 */
using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Enumeration.Pnp;
using Windows.Storage.Streams;
using System.Threading.Tasks;
using System.Threading;
using static DP_GARMERIO.Communication;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;

namespace DP_BRARAZO {
    partial class BleDevice : ICommunication {

        /// <summary>
        /// Callbacks run on background tasks or notification threads: onFindDevice from the scan
        /// loop, onDisconnected from the connection loop, and onReceiveData with each fully
        /// assembled command.
        /// </summary>
        public interface IBleIOListener {
            void onDisconnected(string serial_no);
            void onFindDevice(List<string> add_list, List<string> lost_list);
            void onReceiveData(byte[] data);
        }

        /// <summary>
        /// Only device names that start with this text are kept, and the rest of the name is taken
        /// as the serial number.
        /// </summary>
        private String DEV_NAME_PREFIX = "Dalrono-";

        private Action<string> delegateLog;
        private readonly Guid BLE_DEVICE_SERVICE_UUID = Guid.Parse("{65870001-5927-40D9-BCFA-22CE325FC02D}");
        private readonly Guid WRITE_CHARACTERISTIC_UUID = Guid.Parse("{65870005-5927-40D9-BCFA-22CE325FC02D}");
        private readonly Guid READ_CHARACTERISTIC_UUID = Guid.Parse("{65870004-5927-40D9-BCFA-22CE325FC02D}");
        private IBleIOListener bleIOListener;

        /// <summary>
        /// Guards inBuffer, readPos, bleDataCnt and the reassembly state, so notification handling
        /// and ReadByte never interleave.
        /// </summary>
        private object syncInBuffer = new object();
        /// <summary>
        /// Its Position is always left at the end, where new data is written; readPos marks the
        /// next byte ReadByte returns.
        /// </summary>
        private MemoryStream inBuffer;
        private int readPos = 0;
        /// <summary>
        /// Sequence number the next notification must carry; DiscardInBuffer resets it to 0.
        /// </summary>
        private byte bleDataCnt = 0;

        /// <summary>
        /// Maps serial number to device id, filled by the last scan; also serves as the lock for
        /// serialnoSet.
        /// </summary>
        private Dictionary<string, string> deviceMap = new Dictionary<string, string>();

        private GattDeviceService deviceService;
        private GattCharacteristic writeCharacteristic;
        private GattCharacteristic readCharacteristic;
        public string serialNo { get; private set; }
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Serial numbers from the previous scan, compared with each new scan to find added and
        /// lost devices.
        /// </summary>
        private HashSet<string> serialnoSet = new HashSet<string>();

        private void log(string mess) {
            delegateLog.Invoke("BleDevice: " + mess);
        }

        // ---------------------------------
        // コンストラクタ
        // ---------------------------------
        public BleDevice(Action<string> delegateLog, IBleIOListener bleIOListener) {
            this.delegateLog = delegateLog;
            this.bleIOListener = bleIOListener;
        }
        
        // ---------------------------------
        // デバイスの検索を開始
        // ---------------------------------
        private volatile bool scanDevideStopFlg;
        /// <summary>
        /// Each pass waits one second, scans, and compares the result with the previous set; a null
        /// result leaves the previous set unchanged.
        /// </summary>
        public void startScan() {
            log("startScan");
            scanDevideStopFlg = false;
            
            Task.Factory.StartNew(async () => {
                while (!scanDevideStopFlg) {
                    Thread.Sleep(1000);
                    HashSet<String> serialnoList = await scanAsync();
                    if (serialnoList != null) {
                        List<string> add_list = new List<string>();
                        List<string> lost_list = new List<string>();
                        lock (deviceMap) {
                            // Example: previous {A, B} and new {B, C} give add_list [C] and
                            // lost_list [A], and {B, C} becomes the new set.
                            foreach (string serialno in serialnoList) {
                                if (serialnoSet.Contains(serialno) == false) {
                                    add_list.Add(serialno);
                                }
                            }
                            foreach (string serialno in serialnoSet) {
                                if (serialnoList.Contains(serialno) == false) {
                                    lost_list.Add(serialno);
                                }
                            }
                            serialnoSet = serialnoList;
                        }

                        // The listener is called outside the lock, and only when something
                        // changed.
                        if (add_list.Count > 0 || lost_list.Count > 0) {
                            // リスト更新
                            bleIOListener.onFindDevice(add_list, lost_list);
                        }
                    }
                }
                log("startScan task end.");
            });
        }

        // ---------------------------------
        // デバイスの検索を停止
        // ---------------------------------
        public void stopScan() {
            log("stopScan");
            // The loop checks the flag only at the top, so the current wait and scan still finish.
            scanDevideStopFlg = true;
        }

        // ---------------------------------
        // デバイスの検索（BLE）
        // ---------------------------------
        private async Task<HashSet<String>> scanAsync() {
            var deviceInformationCollection = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(BLE_DEVICE_SERVICE_UUID));
            if (deviceInformationCollection == null) {
                log("デバイスは見つからなかった");
                return null;
            }

            var serialnos = new HashSet<String>();
            lock (deviceMap) {
                // Cleared on each scan, so OpenAsync can only open devices found by the most
                // recent scan.
                deviceMap.Clear();
                foreach (var devInfo in deviceInformationCollection) {
                    string name = devInfo.Name;
                    string id = devInfo.Id;
                    // Only devices whose names start with the prefix are kept, and the rest of the
                    // name is the serial number. Of two devices with the same serial number, the
                    // last one's id is kept.
                    if (name.StartsWith(DEV_NAME_PREFIX)) {
                        string serial_no = name.Substring(DEV_NAME_PREFIX.Length);
                        deviceMap[serial_no] = id;
                        serialnos.Add(serial_no);
                    }
                }
            }
            return serialnos;
        }

        // ---------------------------------
        // デバイスの検索（記録クリア）
        // ---------------------------------
        public void clearScanData() {
            lock (deviceMap) {
                deviceMap.Clear();
                serialnoSet.Clear();
            }
        }

        // ---------------------------------
        // デバイスオープン
        // ---------------------------------
        public void Open() {
            throw new ApplicationException("#Open()は未対応");
        }

        // ---------------------------------
        // デバイスオープン
        // ---------------------------------
        private const string DEVPKEY_DeviceContainer_IsConnected = "System.Devices.Connected";
        public const string DEVPKEY_Device_ContainerId = "System.Devices.ContainerId";
        private const int CCCD_RETRY_CNT = 5;
        /// <summary>
        /// The steps must run in order: resolve the id, get the service, bind the characteristics,
        /// enable notifications, reset buffers, confirm the connection, then start watching.
        /// </summary>
        public async Task OpenAsync(string serial_no, IProgressPopup popup) {
            log("Open :" + serial_no);
            // Only logs this; opening goes ahead anyway.
            if (IsOpen) log("既にオープン済み");

            if (serial_no == null) {
                throw new ApplicationException("シリアルNo.が未設定");
            }

            String dev_id;
            lock (deviceMap) {
                deviceMap.TryGetValue(serial_no, out dev_id);
            }
            log("   dev_id = " + dev_id);
            if (dev_id == null) {
                throw new ApplicationException("指定されたシリアルNo.は未登録です: " + serial_no);
            }

            // デバイス取得
            deviceService = await GattDeviceService.FromIdAsync(dev_id);

            // writer
            var writers = deviceService.GetCharacteristics(WRITE_CHARACTERISTIC_UUID);
            writeCharacteristic = writers[0];

            // reader
            var readers = deviceService.GetCharacteristics(READ_CHARACTERISTIC_UUID);
            readCharacteristic = readers[0];
            // The handler is attached before notifications are enabled, but it drops data until
            // DiscardInBuffer has created inBuffer.
            readCharacteristic.ValueChanged += onReceiveData;

            popup.Show();

            int retryCnt = 0;
            // Up to five attempts. A failed status retries at once, while an exception waits one
            // second first.
            while (retryCnt < CCCD_RETRY_CNT) {
                try {
                    popup.setConnectMessage();
                    // BLEデバイスに接続出来ているかの確認
                    GattCommunicationStatus status = await readCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    if (status != GattCommunicationStatus.Success) {
                        log("WriteClientCharacteristicConfigurationDescriptorAsync continue");
                    } else {
                        log("WriteClientCharacteristicConfigurationDescriptorAsync success");
                        break;
                    }
                } catch (Exception ex) {
                    Thread.Sleep(1000);
                    log("WriteClientCharacteristicConfigurationDescriptorAsync continue " + ex.Message);
                }
                retryCnt++;
            }
            // A successful attempt breaks out before the counter is raised, so reaching the limit
            // means every attempt failed.
            if (retryCnt == CCCD_RETRY_CNT) {
                Close();
                throw new ApplicationException("CCCDにNotifyを書き込みに失敗");
            }

            DiscardInBuffer();
            DiscardOutBuffer();

            // A second check on the device container's connected flag, apart from the descriptor
            // write.
            IsOpen = await isConnectAsync(dev_id);
            if (IsOpen == false) {
                log("接続出来ていない");
                Close();
                throw new ApplicationException("接続出来ていない");
            }

            serialNo = serial_no;
            // serialNo is set before the loop starts so that onDisconnected can report it.
            startChkConnection(dev_id);
        }
        private void startChkConnection(String dev_id) {
            Task.Factory.StartNew(async () => {
                // Runs until Close clears IsOpen; while the device stays disconnected, the
                // listener is told again on every 500 ms poll.
                while (IsOpen) {
                    try {
                        bool isConnect = await isConnectAsync(dev_id);
                        if (isConnect == false) {
                            if (IsOpen) {
                                bleIOListener.onDisconnected(serialNo);
                            }
                        }
                        Thread.Sleep(500);
                    } catch (Exception ex) {
                        log(ex.ToString());
                    }
                }
                log("startChkConnection task end.");
            });
        }
        private async Task<bool> isConnectAsync(String dev_id) {
            bool result = false;

            // Finds the entry whose id matches, then reads the Connected property of its device
            // container; an id that isn't found, or a value that can't be parsed, gives false.
            var devinfs = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(BLE_DEVICE_SERVICE_UUID), new string[] { DEVPKEY_Device_ContainerId });
            foreach (var devinfo in devinfs) {
                if (!dev_id.Equals(devinfo.Id))
                    continue;

                var container = devinfo.Properties[DEVPKEY_Device_ContainerId].ToString();
                var pnpObject = await PnpObject.CreateFromIdAsync(PnpObjectType.DeviceContainer, container, new string[] { DEVPKEY_DeviceContainer_IsConnected });
                Boolean.TryParse(pnpObject.Properties[DEVPKEY_DeviceContainer_IsConnected].ToString(), out result);
                break;
            }

            return result;
        }

        // ---------------------------------
        // デバイスクローズ
        // ---------------------------------
        public void Close() {
            log("Close");
            // Clearing IsOpen first ends the connection loop and stops further disconnect reports.
            IsOpen = false;
            readCharacteristic.ValueChanged -= onReceiveData;
            deviceService.Dispose();
        }

        // recvDataバッファ
        private byte[][] recvDataBuf = new byte[3][] { null, null, null };

        public void DiscardInBuffer() {
            lock (syncInBuffer) {
                if (inBuffer != null) {
                    inBuffer.Close();
                }
                // A new stream with readPos and the sequence counter back at zero drops any
                // partial command.
                inBuffer = new MemoryStream();
                readPos = 0;
                bleDataCnt = 0;
            }
        }

        public void DiscardOutBuffer() {
            // 未使用
        }

        public int BytesToRead {
            get {
                lock (syncInBuffer) {
                    // Position is the write end because ReadByte seeks back to the end after each
                    // read.
                    return (int)(inBuffer.Position - readPos);
                }
            }
        }
        
        /// <summary>
        /// Write rejects len of 19 or more, so a payload is at most 18 bytes, plus the sequence
        /// byte.
        /// </summary>
        private const int BLE_DATA_SIZE = 19;

        // --------------------
        // 送信
        // --------------------
        public void Write(byte[] data, int pos, int len) {
            log("Write: " + BitConverter.ToString(data));

            if (len >= BLE_DATA_SIZE) {
                throw new ApplicationException("sendData: データサイズエラー: " + data.Length);
            }
     
            byte[] buf = new byte[len + 1];
            // Each write goes out as one packet, so it always carries sequence number 0.
            buf[0] = 0;  // 先頭にデータ番号を付加
            Array.Copy(data, pos, buf, 1, len);
            // The write is waited for here, so its errors reach the caller.
            var writer = new DataWriter();
            writer.WriteBytes(buf);
            // The write is waited for here, so its errors reach the caller.
            writeCharacteristic.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse).GetAwaiter().GetResult();
        }

        // --------------------
        // 受信
        // --------------------
        public int ReadByte() {
            lock (syncInBuffer) {
                // Returns -1 when nothing is unread, as Stream.ReadByte does.
                if (inBuffer.Position - readPos == 0) {
                    return -1;
                }

                byte[] b = new byte[1];
                inBuffer.Seek(readPos, SeekOrigin.Begin);
                inBuffer.Read(b, 0, 1);
                // Seeking back to the end keeps later writes from onReceiveData appending.
                inBuffer.Seek(0, SeekOrigin.End);

                readPos++;
                return b[0];
            }
        }
        private ushort cmdLen = 0;
        private byte nowCmd = 0;
        /// <summary>
        /// Put back together as follows: packet 0 gives the header byte at data[1], a big-endian
        /// length at data[2..3] and the command at data[4]; the length plus 3 is how many payload
        /// bytes to collect. Example: length 30 gives 33; a 20-byte first packet adds 19, leaving
        /// 14; packet 1 then adds its first 14 bytes and the 33-byte command is delivered.
        /// </summary>
        public void onReceiveData(byte[] data) {
            lock (syncInBuffer) {
                try {
                    log("onReceiveData    data = " + BitConverter.ToString(data));
                    // An out-of-order nonzero packet is stored for later, while a zero packet
                    // always starts a new command.
                    if (bleDataCnt != data[0]) {
                        log("BLEデータの番号が合わない: bleDataCnt=" + bleDataCnt + ", data[0]=" + data[0]);
                        if (data[0] != 0) {
                            // A sequence number above 2 throws inside the try and is only logged.
                            recvDataBuf[data[0]] = data;
                            return;
                        }
                        log("WARN: BLEデータが０から始まった!!!");
                    }
                    if (data[0] == 0) {
                        // The whole packet after the sequence byte, header included, goes into the
                        // buffer, so delivered arrays begin with COMMAND_HEADER.
                        DiscardInBuffer();
                        if (data[1] != DP_GARMERIO.ClsCommand.COMMAND_HEADER) {
                            log("開始コードで無い: 0x" + data[1].ToString("X"));
                            return;
                        }
                        // The 3 added covers the header byte and the two length bytes, which are
                        // stored too.
                        cmdLen = (ushort)((data[2] << 8) | data[3]);
                        nowCmd = data[4];
                        log("コマンド長=" + cmdLen + ", コマンド=" + nowCmd);
                        cmdLen += 3; // ヘッダ分を追加
                    }
                    // The payload length leaves out the sequence byte.
                    ushort readLen = (ushort)(data.Length - 1);
                    if (cmdLen > readLen) {
                        inBuffer.Write(data, 1, readLen);
                        log("   recv-data-size = " + inBuffer.Position);
                        cmdLen -= readLen;
                        bleDataCnt++;

                        // 次の受信データが既に入っていたら再処理
                        var saveByte = recvDataBuf[bleDataCnt];
                        recvDataBuf[bleDataCnt] = null;
                        if (saveByte != null) {
                            log("次の受信データを既に受け取っていた");
                            onReceiveData(saveByte);
                        }
                    } else {
                        // Only the remaining count is written, so bytes past the command's end in
                        // this packet are dropped.
                        inBuffer.Write(data, 1, cmdLen);
                        log("   recv-data-size = " + inBuffer.Position);
                        cmdLen = 0;
                        for (int i = 0; i < recvDataBuf.Length; i++) {
                            recvDataBuf[i] = null;
                        }
                        // 一旦バッファに溜め、1つのパケット単位で通知
                        bleIOListener.onReceiveData(inBuffer.ToArray());
                    }
                    return;
                } catch (Exception e) {
                    log(e.ToString());
                }
            }
        }

        public void onReceiveData(GattCharacteristic sender, GattValueChangedEventArgs args) {
            // Notifications that arrive before OpenAsync has called DiscardInBuffer are dropped
            // here.
            if (inBuffer == null) {
                log("onReceiveData: inBuffer == null");
                return;
            }

            log("onReceiveData:");
            
            // Read value
            try {
                // Copies the notification into an array and passes it to the reassembly overload.
                var size = args.CharacteristicValue.Length;
                var dataReader = DataReader.FromBuffer(args.CharacteristicValue);
                var data = new byte[size];
                dataReader.ReadBytes(data);
                onReceiveData(data);
            } catch (Exception e) {
                log(e.ToString());
            }
        }
    }
}
