/*
 * Wraps one FTDI USB serial device through the FTD2XX_NET library. OpenPort creates the driver
 * object and picks the first attached device whose ID equals one of two fixed values. It then
 * opens that device and applies 8 data bits, the given stop bits and parity, the baud rate and 500
 * ms timeouts. SendData and ReadData use the device held in _ftdevice, and ClosePort releases it,
 * so OpenPort must have succeeded before data is sent or read.
 */
using System;

namespace ServoUpdater
{
    class FTDICom
    {
        /// <summary>
        /// FTDIデバイスクラス
        /// </summary>
        FTD2XX_NET.FTDI _ftdevice;

        #region デバイス判定列挙型

        /// <summary>
        /// パリティビット種類
        /// </summary>
        public enum PARITY
        {
            /// <summary>
            /// These values are cast to a byte and passed straight to the driver as its parity
            /// codes, so they must not be renumbered.
            /// </summary>
            NONE = 0,
            ODD = 1,
            EVEN = 2,
            MARK = 3,
            SPACE = 4,
        }
        /// <summary>
        /// ストップビット種類
        /// </summary>
        public enum STOP_BIT
        {
            /// <summary>
            /// TWO is 2 rather than 1 because the value is passed unchanged to the driver as its
            /// stop-bit code.
            /// </summary>
            ONE = 0,
            TWO = 2,
        }

        #endregion

        #region USBデバイス制御

        /// <summary>
        /// 初期設定関数
        /// </summary>
        /// <param name="rate">通信速度</param>
        /// <returns>通信状態</returns>
        public bool OpenPort(UInt32 rate, PARITY parity, STOP_BIT stopBits)
        {
            // Receives the index of the matching device from isCheckedCom, and is used only when a
            // match was found.
            uint dev = 0;
            //インスタンス作成
            _ftdevice = new FTD2XX_NET.FTDI();

            // COMポート検索
            if(!isCheckedCom(ref dev))
                return false;

            // 通信デバイスを開く
            FTD2XX_NET.FTDI.FT_STATUS status = _ftdevice.OpenByIndex(dev);
            // A failed open leaves nothing to close, so this branch returns without calling Close,
            // unlike the later failure branches.
            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return false;

            // 8bit / ストップビット / パリティ
            status = _ftdevice.SetDataCharacteristics(8,
                                                        (Byte)stopBits,
                                                        (Byte)parity);
            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                // Once the device is open, each later configuration failure closes it before
                // returning false, so the port is not left held.
                _ftdevice.Close();
                return false;
            }

            // Baudrate 設定
            status = _ftdevice.SetBaudRate(rate);
            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                _ftdevice.Close();
                return false;
            }

            // タイムアウト設定
            status = _ftdevice.SetTimeouts(500, 500);
            // The 500 ms read and write timeouts bound how long ReadData waits before returning
            // with fewer bytes than it asked for.
            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                _ftdevice.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// ポートクローズ関数
        /// </summary>
        public void ClosePort()
        {
            // Can be called before OpenPort or after a failed open, because a null driver or an
            // already closed device is left alone.
            if (_ftdevice == null)
            {
                return;
            }

            if (!_ftdevice.IsOpen)
            {
                return;
            }

            _ftdevice.Close();
        }

        /// <summary>
        /// データ送信関数
        /// </summary>
        /// <param name="data">送信データ</param>
        /// <returns>送信結果</returns>
        public bool SendData(byte[] data)
        {
            if (data == null)
            {
                return false;
            }

            // OpenPort must have been called first, since _ftdevice is not checked for null here.
            if (!_ftdevice.IsOpen)
            {
                return false;
            }

            uint numBytesWritten = 0;

            FTD2XX_NET.FTDI.FT_STATUS ftStatus = _ftdevice.Write(data, data.Length, ref numBytesWritten);
            // Success means only that the driver reported FT_OK, because numBytesWritten is not
            // compared with data.Length.
            return ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
        }

        /// <summary>
        /// データ受信関数
        /// </summary>
        /// <param name="data">受信データ(空配列)</param>
        /// <returns>受信結果</returns>
        public bool ReadData(ref byte[] data,int offset)
        {
            if (!_ftdevice.IsOpen)
            {
                return false;
            }

            // Reads offset extra leading bytes and drops them. For example, with a 4-byte data
            // array and offset 2, it requests 6 bytes and copies bytes 2 to 5 into data[0] to
            // data[3].
            byte[] ReadDataArray = new byte[data.Length+offset];
            uint ReadSize = 0;

            FTD2XX_NET.FTDI.FT_STATUS ftStatus = _ftdevice.Read(ReadDataArray, (uint)ReadDataArray.Length, ref ReadSize);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return false;

            // A short read, such as one ended by the timeout, counts as a failure and leaves data
            // unchanged.
            if ((ReadSize) < (data.Length+offset))
                return false;
            
            Array.Copy(ReadDataArray, offset, data, 0, data.Length);

            return true;
        }

        /// <summary>
        /// Enumerates the attached FTDI devices and returns the position of the first one whose ID
        /// matches either fixed value. It returns false, with index untouched, when enumeration
        /// fails or nothing matches.
        /// </summary>
        private bool isCheckedCom(ref uint index)
        {
            // USBデバイスチェック
            FTD2XX_NET.FTDI.FT_STATUS ans;
            uint num = 0;

            ans = _ftdevice.GetNumberOfDevices(ref num);
            if (ans != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }

            // デバイスリスト
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] conDevices = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[num];

            // デバイスリスト取得
            ans = _ftdevice.GetDeviceList(conDevices);
            if (ans != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }

            
            // The loop position is the enumeration index that OpenByIndex expects.
            for (uint dev = 0; dev < num; dev++)
            {
                if (conDevices[dev].ID == 0x04036015)
                {
                    index = dev;
                    return true;
                }
                else if (conDevices[dev].ID == 0x10080003)
                {
                    index = dev;
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
