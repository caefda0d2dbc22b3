/*
 * Runs request and response telegram exchanges over an injected ICommunication port. The public
 * SendAndReceive makes up to five attempts through the private overload, which writes the frame
 * with SendCommand, waits for the first reply byte, builds a frame from the 0xA5 header using its
 * length field, and checks the CRC. The reply's command byte decides whether the loop resends or
 * returns. The port has to be opened with open or openAsync before sending, and every message goes
 * to the log delegate passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DP_GARMERIO
{


    internal class Communication
    {
        /// <summary>
        /// Only these members are used, so any transport that implements them can be passed to the
        /// constructor.
        /// </summary>
        public interface ICommunication
        {
            void Open();
            System.Threading.Tasks.Task OpenAsync(string name, IProgressPopup popup);
            bool IsOpen { get; }
            void DiscardInBuffer();
            void DiscardOutBuffer();
            void Close();
            int BytesToRead { get; }
            int ReadByte();
            void Write(byte[] data, int offset, int count);
        }
        public interface IProgressPopup
        {
            void Show();
            void setConnectMessage();
        }

        private ICommunication comPort;
        /// <summary>
        /// log calls this delegate with no null check, so a null delegate throws at the first log
        /// call, including the one inside open.
        /// </summary>
        private Action<string> delegateLog;
        // --------------------------------------------------
        // オープン - クローズ
        // --------------------------------------------------

        private void log(string mess)
        {
            delegateLog(
                "Communication: "+
                mess
                );
        }

        public Communication(ICommunication comPort,Action<string> delegate_log)
        {
            delegateLog = delegate_log;
            this.comPort = comPort;
        }

        public bool open()
        {
            log("open");
            try
            {
                // Exceptions from Open are logged and turned into false.
                comPort.Open();
                return true;
            }
            catch (Exception e)
            {
                log(e.ToString());
                return false;
            }
        }

        // Async
        public async Task<bool> openAsync(string name, IProgressPopup popup)
        {
            log("openAsync: " + name);
            // Exceptions from OpenAsync are not caught and reach the caller; the result is the
            // port state after the await.
            await comPort.OpenAsync(name, popup);
            return comPort.IsOpen;
        }

        public void close()
        {
            log("close");

            // Both buffers are discarded before Close; on a port that is already closed, only the
            // log entry is written.
            if (comPort.IsOpen)
            {
                try
                {
                    comPort.DiscardInBuffer();
                    comPort.DiscardOutBuffer();
                    comPort.Close();
                }
                catch (Exception e)
                {
                    log(e.ToString());
                }
            }
        }




        // --------------------------------------------------
        // リトライシステム
        // --------------------------------------------------

        /// <summary>
        /// data送受信処理 4回リトライする
        /// </summary>
        /// <param name="pSendData">送信電文データ</param>
        /// <param name="pTimeoutMSEC"></param>
        /// <returns></returns>
        public byte[] SendAndReceive(byte[] pSendData, int pTimeoutMSEC = 1000)
        {
            byte[] ret = null;

            // i runs from 0 to RETRY_COUNT, which makes 5 attempts. After the loop, ret is
            // whatever the last attempt produced: null on failure, or the NAK or DISABLE frame.
            for (int i = 0; i <= ClsCommon.RETRY_COUNT; i++)
            {
                // data送受信処理
                ret = SendAndReceive(pSendData, i, pTimeoutMSEC);

                // 返ってきた応答が帰ってきたら処理する。
                if (ret != null)
                {
                    // The private overload returns only CRC-checked frames of at least 6 bytes, so
                    // index 3 exists.
                    switch (ret[ClsCommand.POS_COMMAND])
                    {
                        case ClsCommand.COMMAND_ACK: //ACK
                            log("ACK受信");
                            return ret;
                        case ClsCommand.COMMAND_NAK: //NAK
                            log("NAK受信");
                            break; // リトライ
                        case ClsCommand.COMMAND_DISABLE: //DISABLE
                            log("DISABLE受信");
                            // After DISABLE the loop waits an extra second before resending.
                            Thread.Sleep(1000);
                            break; // リトライ
                        default:
                            // Any command other than ACK, NAK or DISABLE ends the retries, and the
                            // frame is returned as is.
                            if (ret[ClsCommand.POS_COMMAND] == pSendData[ClsCommand.POS_COMMAND])
                            {
                                log("送信データがパラメータ異常だった");
                                return ret;
                            }
                            else
                            {
                                log("その他コマンド受信: " + ret[ClsCommand.POS_COMMAND]);
                                return ret;
                            }
                    }
                }
            }
            // ここに処理が来るのは、タイムアウトした場合である。
            return ret;
        }



        // --------------------------------------------------
        // 送受信
        // --------------------------------------------------

        /// <summary>
        /// データ送信処理
        /// </summary>
        /// <param name="pSendData">送信電文</param>
        /// <param name="pRetryCount">リトライ処理用数値（今リトライ何回目か）</param>
        /// <param name="pTimeoutMSEC">タイムアウト時間</param>
        /// <returns>受信データ電文</returns>
        private byte[] SendAndReceive(byte[] pSendData, int pRetryCount, int pTimeoutMSEC = 1000)
        {
            // COM Portを使って電文を送る
            if (SendCommand(pSendData) == false)
            {
                log("error: SendCommand");
                return null;
            }

            // 返答データ受信待ち
            // 電文を受信したら、チェックサムをCRCで計算する。
            DateTime dtStart = DateTime.Now;

            try
            {
                // pTimeoutMSEC limits only the wait for the first byte; the whole frame must then
                // arrive within TIMEOUT_RECEIVE_MSEC, counted from the same dtStart.
                if (pRetryCount > 0)
                    log("Receive Wait...: RETRY="+pRetryCount);
                else
                    log("Receive Wait...");

                // 50ミリ秒毎に受信データの有無をチェックする
                while (comPort.BytesToRead == 0)
                {
                    // タイムアウト
                    if (ClsCommon.GetElapsedTime(dtStart) > pTimeoutMSEC)
                    {
                        log("RECV: Timeout");
                        return null;
                    }

                    // Polling every 50 ms means the first-byte timeout can be exceeded by up to
                    // about one interval.
                    Thread.Sleep(50);
                }

                // byte列を作って取る
                var ans = new List<byte>();

                bool headerHit = false;
                int len = 0;

                while (true)
                {
                    // タイムアウト
                    if (ClsCommon.GetElapsedTime(dtStart) > ClsCommon.TIMEOUT_RECEIVE_MSEC)
                    {
                        log("RECV: " + BitConverter.ToString(ans.ToArray(), 0, ans.ToArray().Length));
                        log("RECV: Timeout");
                        return null;
                    }

                    if (comPort.BytesToRead > 0)
                    {
                        byte bb = (byte)comPort.ReadByte();
                        // Bytes that arrive before a 0xA5 are dropped one at a time, so leading
                        // noise is skipped.
                        if (ans.Count == 0 && bb != ClsCommand.COMMAND_HEADER)
                        {
                            // 最初のByteがHEADERじゃないとおかしい
                            log("電文のHEADERがでない: 0x" + bb.ToString("X"));
                            continue;
                        }
                        ans.Add(bb);

                        if (!headerHit)
                        {
                            // The header and both length bytes are needed before the length can be
                            // decoded.
                            if (ans.Count < 3) continue;

                            len = ClsCommand.GetResponseLength(ans.ToArray());
                            // The length field excludes the first 3 bytes, so a field of 5 means 8
                            // bytes in total. A total below 6 cannot hold the header, the length,
                            // the command and the CRC, and a negative field is also rejected here.
                            len += 3; // 先頭3バイトの追加
                            if (len < 6)
                            {
                                log("受信電文サイズが短すぎる: len=" + len);
                                return null;
                            }
                            headerHit = true;
                        }

                        // Reading stops at exactly len bytes; anything after that stays in the
                        // port until the next SendCommand discards the input buffer.
                        if (ans.Count >= len)
                        {
                            break; // while抜ける。これは電文が全部取れた場合。
                        }
                    }
                }
                var data = ans.ToArray();
                log("RECV: " + BitConverter.ToString(data, 0, data.Length));

                // CRC確認
                byte[] Crc = ClsCommand.GetCRC(data, ClsCommand.POS_CRC_START, data.Length - ClsCommand.POS_CRC_START - ClsCommand.SIZE_CRC);
                // The CRC is recomputed over the same range GetSendCommand uses and compared high
                // byte first; a mismatch returns null, so the caller tries again.
                if (Crc[0] != data[data.Length - 2] || Crc[1] != data[data.Length - 1])
                {
                    log("RECV: CRC Error." );
                    return null;
                }

                log("success: receive!");

                return data;
            }
            catch (Exception ex)
            {
                // Port exceptions during the wait or the read become null, which counts as a
                // failed attempt.
                log(ex.ToString());
                return null;
            }
        }


        /// <summary>
        /// データ送信処理
        /// </summary>
        /// <param name="pSendData">送信データ電文</param>
        /// <param name="pLogFlg">ログ要不要</param>
        /// <returns>送信結果（true:成功、false：失敗）</returns>
        public bool SendCommand(byte[] pSendData, bool pLogFlg = true)
        {
            // A closed port fails without writing; the private overload then returns null, and the
            // loop moves on to its next attempt.
            if (comPort.IsOpen == false)
            {
                log("SendCommand: 切断されている");
                return false;
            }

            // The input buffer is cleared before writing, so bytes left over from an earlier
            // exchange are not read as this reply.
            try
            {
                // RxBufferのクリア
                comPort.DiscardInBuffer();

                // コマンド送信
                comPort.Write(pSendData, 0, pSendData.Length);

                // pLogFlg only decides whether the sent bytes are logged; it does not change how
                // they are sent.
                if (pLogFlg)
                {
                    log("SEND: " + BitConverter.ToString(pSendData, 0, pSendData.Length));
                }
            }
            catch (Exception e)
            {
                log(e.Message);
                return false;
            }

            return true;
        }




    }
}
