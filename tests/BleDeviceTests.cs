/*
 * Tests BleDevice and Communication against the stub Bluetooth API. Each test controls which
 * devices are advertised by rewriting the temporary file that BLE_DEVICES points to. The
 * constructor sets the variable and Dispose clears it and deletes the file, so every test starts
 * with no devices. The Listener records scan, disconnect and data callbacks, and tests poll it
 * with WaitFor until the expected entry appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DP_GARMERIO;
using Xunit;

namespace DP_BRARAZO.Tests
{
    /// <summary>
    /// BLE_DEVICES is a process-wide environment variable, so tests that set it must not run in
    /// parallel with one another.
    /// </summary>
    [CollectionDefinition("BLE_DEVICES", DisableParallelization = true)]
    public class BleDevicesCollection
    {
    }

    /// <summary>
    /// 代替のBluetooth LE API（stubs/Windows.cs）を通したBleDeviceのテスト
    /// </summary>
    [Collection("BLE_DEVICES")]
    public class BleDeviceTests : IDisposable
    {
        private const string SERIAL = "0001053000123";

        /// <summary>
        /// Every list access takes the lock because the callbacks can arrive on other threads; the
        /// stub, for example, sends notifications from Task.Run.
        /// </summary>
        private class Listener : BleDevice.IBleIOListener, Communication.IProgressPopup
        {
            public readonly List<string> Added = new List<string>();
            public readonly List<string> Lost = new List<string>();
            public readonly List<string> Disconnected = new List<string>();
            public readonly List<byte[]> Received = new List<byte[]>();
            public bool Shown = false;
            public bool ConnectMessage = false;

            public void onFindDevice(List<string> add_list, List<string> lost_list)
            {
                lock (this) { Added.AddRange(add_list); Lost.AddRange(lost_list); }
            }
            public void onDisconnected(string serial_no) { lock (this) { Disconnected.Add(serial_no); } }
            public void onReceiveData(byte[] data) { lock (this) { Received.Add(data); } }
            public void Show() { Shown = true; }
            public void setConnectMessage() { ConnectMessage = true; }

            public bool Has(List<string> pList, string pSerial)
            {
                lock (this) { return pList.Contains(pSerial); }
            }
        }

        /// <summary>
        /// GetTempFileName creates an empty file, so the stub advertises nothing until SetDevices
        /// writes names into it.
        /// </summary>
        private readonly string listPath = Path.GetTempFileName();
        private readonly Listener listener = new Listener();

        public BleDeviceTests()
        {
            Environment.SetEnvironmentVariable("BLE_DEVICES", listPath);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BLE_DEVICES", null);
            File.Delete(listPath);
        }

        private void SetDevices(params string[] pNames)
        {
            // The stub rereads the file on every enumeration. Writing a side file and then moving
            // it over the original with overwrite means the stub never reads a half-written list.
            File.WriteAllLines(listPath + ".new", pNames);
            File.Move(listPath + ".new", listPath, true);
        }

        private static void WaitFor(Func<bool> pCondition)
        {
            DateTime start = DateTime.Now;
            while (pCondition() == false)
            {
                // Polls every 50 ms and fails with "timeout" once 10000 ms have passed without the
                // condition becoming true.
                Assert.True(ClsCommon.GetElapsedTime(start) < 10000, "timeout");
                Thread.Sleep(50);
            }
        }

        private Communication OpenDevice(out BleDevice pDevice)
        {
            // The device is advertised as "Dalrono-" plus the serial number, and the wait below
            // expects the listener to receive the serial number alone.
            SetDevices("Dalrono-" + SERIAL);
            pDevice = new BleDevice(_ => { }, listener);
            pDevice.startScan();
            WaitFor(() => listener.Has(listener.Added, SERIAL));
            pDevice.stopScan();
            Communication communication = new Communication(pDevice, _ => { });
            Assert.True(communication.openAsync(SERIAL, listener).Result);
            return communication;
        }

        [Fact]
        public void Scan_ReportsAddedAndLostSerials()
        {
            // The stub skips the blank line. Only the two Dalrono serial numbers are expected in
            // Added, so the Thermo entry must not be reported.
            SetDevices("Dalrono-" + SERIAL, "", "Dalrono-0002053020456", "Thermo-0004053000001");
            BleDevice device = new BleDevice(_ => { }, listener);
            device.startScan();
            WaitFor(() => listener.Has(listener.Added, "0002053020456"));
            Assert.Equal(new[] { SERIAL, "0002053020456" }, listener.Added.OrderBy(s => s));

            // Dropping 0002053020456 from the file must produce a lost report for it.
            SetDevices("Dalrono-" + SERIAL);
            WaitFor(() => listener.Has(listener.Lost, "0002053020456"));

            lock (listener) { listener.Added.Clear(); }
            // After clearScanData, the device that is still listed is expected to be reported as
            // added again.
            device.clearScanData();
            WaitFor(() => listener.Has(listener.Added, SERIAL));
            device.stopScan();
        }

        [Fact]
        public async Task OpenAndSend_ReturnsDeviceAck()
        {
            Communication communication = OpenDevice(out BleDevice device);
            Assert.True(listener.Shown && listener.ConnectMessage);

            byte[] reply = communication.SendAndReceive(ClsCommand.GetSendCommand(0x10, new byte[] { 0x01, 0x02, 0x03 }));
            // The stub answers with an ACK carrying the same data: header A5, length 0x0006 (1
            // command byte, 3 data bytes and 2 CRC bytes), command byte 00, the data 01 02 03, and
            // CRC A2 A4.
            Assert.Equal(new byte[] { 0xA5, 0x00, 0x06, 0x00, 0x01, 0x02, 0x03, 0xA2, 0xA4 }, reply);
            lock (listener) { Assert.Equal(reply, listener.Received.Last()); }
            Assert.False(communication.SendCommand(ClsCommand.GetSendCommand(0x10, new byte[13])));
            Assert.False(communication.open());
            communication.close();

            // openAsync is expected to throw ApplicationException when the BleDevice has never
            // scanned, even though the serial number is listed in the file.
            Communication unscanned = new Communication(new BleDevice(_ => { }, listener), _ => { });
            await Assert.ThrowsAsync<ApplicationException>(() => unscanned.openAsync(SERIAL, listener));
        }

        [Fact]
        public void LinkWatch_ReportsDeviceThatIsGone()
        {
            Communication communication = OpenDevice(out BleDevice device);
            // Emptying the list makes the stub report the device as not connected and makes writes
            // Unreachable. The link watch must then report a disconnect, and a send with a 50 ms
            // timeout must give null.
            SetDevices();
            WaitFor(() => listener.Has(listener.Disconnected, SERIAL));
            Assert.Null(communication.SendAndReceive(ClsCommand.GetSendCommand(0x10, new byte[0]), 50));
            communication.close();
        }

        [Fact]
        public void Close_EndsConnectionAndLinkWatch()
        {
            Communication communication = OpenDevice(out BleDevice device);
            communication.close();
            Assert.False(device.IsOpen);
            SetDevices();
            // Waits 1.5 s after the device has gone. Because close stopped the link watch, no
            // disconnect report may arrive in that time.
            Thread.Sleep(1500);
            lock (listener) { Assert.Empty(listener.Disconnected); }
        }

        [Fact]
        public void Notifications_AreReassembledInSequenceOrder()
        {
            BleDevice device = new BleDevice(_ => { }, listener);
            device.DiscardInBuffer();
            // With 20 data bytes the frame is 26 bytes long (3 header and length, 1 command, 20
            // data, 2 CRC). It is fed as parts of 10, 10 and 6 bytes with sequence numbers 0, 1
            // and 2, and part 2 arrives before part 1.
            byte[] frame = ClsCommand.GetSendCommand(ClsCommand.COMMAND_ACK, Enumerable.Range(1, 20).Select(i => (byte)i).ToArray());
            Func<int, int, int, byte[]> part = (seq, start, len) => new[] { (byte)seq }.Concat(frame.Skip(start).Take(len)).ToArray();

            device.onReceiveData(part(0, 0, 10));
            device.onReceiveData(part(2, 20, 6));
            device.onReceiveData(part(1, 10, 10));
            // Exactly one receive callback is expected, carrying the whole frame in order, and the
            // same bytes must be readable one at a time.
            Assert.Equal(frame, Assert.Single(listener.Received));
            Assert.Equal(frame.Length, device.BytesToRead);
            Assert.Equal(frame, frame.Select(_ => (byte)device.ReadByte()).ToArray());

            // This part has sequence number 0 but starts with 0x11 instead of the header 0xA5. It
            // must neither reach the listener nor add bytes to the read buffer.
            device.onReceiveData(new byte[] { 0x00, 0x11, 0x00, 0x06, 0x00 });
            Assert.Single(listener.Received);
            Assert.Equal(0, device.BytesToRead);
        }
    }
}
