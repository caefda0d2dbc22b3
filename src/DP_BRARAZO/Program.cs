// 起動処理（コンソール版）

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DP_GARMERIO;

namespace DP_BRARAZO
{
    /// <summary>
    /// デバイスを検索・接続し、コマンドを1つ送って応答を表示する
    /// 使い方: CMD [DATA]（CMDはコマンド1バイト、DATAはデータ、どちらも16進数）
    /// </summary>
    class Program : BleDevice.IBleIOListener, Communication.IProgressPopup
    {
        /// <summary>
        /// The scan waits at most 30000 ms (30 s) for an allowed device; if none appears in that
        /// time, Run prints a message and ends with exit code 1.
        /// </summary>
        private const int SCAN_TIMEOUT_MSEC = 30000;

        private Communication communication;
        /// <summary>
        /// onFindDevice completes this with the first allowed serial number, and Run awaits it.
        /// RunContinuationsAsynchronously keeps the rest of Run from running inline on the thread
        /// that delivers the scan callback.
        /// </summary>
        private TaskCompletionSource<string> allowedSerial = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("使い方: CMD [DATA]（16進数、例: 10 010203）");
                return 1;
            }
            // Both arguments are hex: "10" gives the command byte 0x10. Convert.FromHexString
            // needs an even number of digits, so "010203" gives {0x01, 0x02, 0x03}, and a missing
            // DATA gives an empty array.
            byte command = Convert.ToByte(args[0], 16);
            byte[] data = args.Length > 1 ? Convert.FromHexString(args[1]) : new byte[0];

            return await new Program().Run(command, data);
        }

        private async Task<int> Run(byte pCommand, byte[] pData)
        {
            BleDevice bleDevice = new BleDevice(Console.WriteLine, this);
            communication = new Communication(bleDevice, Console.WriteLine);
            bleDevice.startScan();

            // Task.WhenAny returns whichever task finishes first. If that is the delay, no allowed
            // serial arrived within the timeout.
            if (await Task.WhenAny(allowedSerial.Task, Task.Delay(SCAN_TIMEOUT_MSEC)) != allowedSerial.Task)
            {
                Console.WriteLine("許可されたデバイスが見つからない");
                return 1;
            }
            bleDevice.stopScan();

            try
            {
                // Reading Result does not block here, because the WhenAny check above showed the
                // task has already completed. A false return and an exception both end with exit
                // code 1.
                if (await communication.openAsync(allowedSerial.Task.Result, this) == false)
                {
                    Console.WriteLine("オープン失敗");
                    return 1;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("オープン失敗: " + e.Message);
                return 1;
            }

            // The frame is built from the command and data. A null reply is printed as "no reply";
            // any other reply is printed as hyphen-separated hex.
            byte[] reply = communication.SendAndReceive(ClsCommand.GetSendCommand(pCommand, pData));
            Console.WriteLine(reply == null ? "応答なし" : "応答: " + BitConverter.ToString(reply));

            // Enterか入力の終わりで終了する
            Console.ReadLine();
            communication.close();
            return 0;
        }

        public void onFindDevice(List<string> add_list, List<string> lost_list)
        {
            foreach (string serial_no in add_list)
            {
                // The type starts as DENY, so a serial number that makes isOK throw is treated as
                // not allowed.
                AllowedCode.TYPE type = AllowedCode.TYPE.DENY;
                try
                {
                    type = AllowedCode.isOK(serial_no);
                }
                catch
                {
                    // 読めないシリアルNo.は許可しない
                }
                Console.WriteLine("発見: " + serial_no + " " + type);
                if (type != AllowedCode.TYPE.DENY)
                {
                    // TrySetResult only succeeds the first time. Later allowed serial numbers are
                    // printed but do not change the device Run connects to.
                    allowedSerial.TrySetResult(serial_no);
                }
            }
            foreach (string serial_no in lost_list)
            {
                Console.WriteLine("消失: " + serial_no);
            }
        }

        public void onDisconnected(string serial_no)
        {
            Console.WriteLine("切断: " + serial_no);
            // On disconnection the communication is closed, so the open connection is not left
            // behind.
            communication.close();
        }

        public void onReceiveData(byte[] data)
        {
            Console.WriteLine("受信: " + BitConverter.ToString(data));
        }

        public void Show()
        {
            Console.WriteLine("接続中...");
        }

        public void setConnectMessage()
        {
            Console.WriteLine("デバイスに接続しています");
        }
    }
}
