/*
 * Speaks the Nuvoton ISP boot loader protocol over FTDICom at 9600 baud, 8 bits, no parity and one
 * stop bit, in 64-byte packets whose first word is the command and whose second word is a packet
 * number. MakePacket and Transfer share _packetNumber. Each request takes the next number, and a
 * reply is accepted only if it carries the request's byte sum and that number plus one. A firmware
 * write is one UpdateAPROM_First packet followed by UpdateAPROM_AfterSecond packets, and RunAPROM
 * is sent without waiting for a reply.
 */
using System;

namespace ServoUpdater
{
    /// <summary>
    /// Nuvoton ISPブートローダ通信クラス
    /// </summary>
    class ISP
    {
        // APROM更新コマンド
        const uint CMD_UPDATE_APROM = 0xA0;
        // パケット番号同期コマンド
        const uint CMD_SYNC_PACKNO = 0xA4;
        // APROM実行コマンド
        const uint CMD_RUN_APROM = 0xAB;
        // 接続コマンド
        const uint CMD_CONNECT = 0xAE;
        // 直前のコマンドの続き
        const uint CMD_CONTINUE = 0x00;
        // パケット長
        const int PACKET_SIZE = 64;
        // 最初のパケットのデータ長
        public const int FIRST_DATA_SIZE = 48;
        // 2番目以降のパケットのデータ長
        public const int NEXT_DATA_SIZE = 56;

        /// <summary>
        /// USB通信クラス
        /// </summary>
        FTDICom _com = new FTDICom();

        /// <summary>
        /// 最後に使ったパケット番号
        /// </summary>
        uint _packetNumber = 0;

        /// <summary>
        /// 9.6Kbps (8bit / パリティ無し / ストップビット1) でポートを開く
        /// </summary>
        /// <returns>通信状態</returns>
        public bool OpenPort_9_6K()
        {
            return _com.OpenPort(9600, FTDICom.PARITY.NONE, FTDICom.STOP_BIT.ONE);
        }

        /// <summary>
        /// ポートクローズ関数
        /// </summary>
        public void ClosePort()
        {
            _com.ClosePort();
        }

        /// <summary>
        /// ISPブートローダ動作確認 (CMD_CONNECT)
        /// </summary>
        /// <returns>返答有無</returns>
        public bool IsRunningISP()
        {
            return Transfer(MakePacket(CMD_CONNECT));
        }

        /// <summary>
        /// パケット番号同期 (CMD_SYNC_PACKNO)
        /// </summary>
        /// <returns>返答有無</returns>
        public bool SyncPacketNumber()
        {
            byte[] packet = MakePacket(CMD_SYNC_PACKNO);
            // パラメータはこのパケットの番号
            SetWord(packet, 8, _packetNumber);
            // MakePacket has already advanced the counter, so the parameter equals this packet's
            // own number. After a connect leaves the counter at 2, the packet and its parameter
            // are both 3 and the expected reply number is 4.
            return Transfer(packet);
        }

        /// <summary>
        /// APROM更新開始 (CMD_UPDATE_APROM) 先頭48バイトを送る
        /// </summary>
        /// <param name="data">書き込みデータ全体</param>
        /// <returns>書き込み結果</returns>
        public bool UpdateAPROM_First(byte[] data)
        {
            byte[] packet = MakePacket(CMD_UPDATE_APROM);
            // 開始アドレス 0 / 全体の長さ / データ
            SetWord(packet, 8, 0);
            SetWord(packet, 12, (uint)data.Length);
            // Bytes 16 to 63 hold up to 48 data bytes, and a shorter image leaves the tail zero;
            // the word at offset 12 gives the full image size.
            Array.Copy(data, 0, packet, 16, Math.Min(data.Length, FIRST_DATA_SIZE));
            return Transfer(packet);
        }

        /// <summary>
        /// APROM更新の続き addressから56バイト (末尾は残りのみ) を送る
        /// </summary>
        /// <param name="data">書き込みデータ全体</param>
        /// <param name="address">送信開始位置</param>
        /// <returns>書き込み結果</returns>
        public bool UpdateAPROM_AfterSecond(byte[] data, uint address)
        {
            byte[] packet = MakePacket(CMD_CONTINUE);
            // Continuation data starts at offset 8, right after the number word. address must not
            // exceed data.Length, and to cover the image without gaps it goes 48, 104, 160 and so
            // on. For a 100-byte image, the single continuation at 48 copies min(52, 56) = 52
            // bytes.
            Array.Copy(data, address, packet, 8, Math.Min(data.Length - address, NEXT_DATA_SIZE));
            return Transfer(packet);
        }

        /// <summary>
        /// APROM実行 (CMD_RUN_APROM) ブートローダは返答しないので受信しない
        /// </summary>
        /// <returns>送信結果</returns>
        public bool RunAPROM()
        {
            // Transfer is not used, so _packetNumber stays at the number just sent.
            return _com.SendData(MakePacket(CMD_RUN_APROM));
        }

        /// <summary>
        /// コマンドと次のパケット番号を入れたパケットを作る
        /// </summary>
        private byte[] MakePacket(uint cmd)
        {
            byte[] packet = new byte[PACKET_SIZE];
            // Incrementing here, before Transfer adopts the reply number, makes numbers advance by
            // two per exchange: request 1, reply 2, request 3.
            _packetNumber++;
            SetWord(packet, 0, cmd);
            SetWord(packet, 4, _packetNumber);
            return packet;
        }

        /// <summary>
        /// パケット送信と返答確認
        /// </summary>
        /// <returns>返答のチェックサムとパケット番号が正しいか</returns>
        private bool Transfer(byte[] packet)
        {
            if (!_com.SendData(packet))
                return false;

            // 送信エコーを読み捨てて返答を受信
            byte[] answer = new byte[PACKET_SIZE];
            if (!_com.ReadData(ref answer, packet.Length))
                return false;

            // チェックサム (送信パケット全バイトの和の下位16bit)
            uint sum = 0;
            foreach (byte b in packet)
                sum += b;
            // The sum is at most 64 × 255 = 16320, so the mask never drops bits; it covers all 64
            // bytes, zero padding included.
            if ((answer[0] | (answer[1] << 8)) != (sum & 0xFFFF))
                return false;

            // パケット番号 (送信番号 + 1)
            uint number = (uint)(answer[4] | (answer[5] << 8) | (answer[6] << 16) | (answer[7] << 24));
            if (number != _packetNumber + 1)
                return false;

            // On any failure above, the counter keeps the request's number, so the next packet's
            // number is one higher than that.
            _packetNumber = number;
            return true;
        }

        /// <summary>
        /// 32bit値をリトルエンディアンで書く
        /// </summary>
        private static void SetWord(byte[] packet, int index, uint value)
        {
            // Byte i takes bits 8i to 8i+7, so 1000 (0x3E8) is written as E8 03 00 00.
            for (int i = 0; i < 4; i++)
                packet[index + i] = (byte)(value >> (8 * i));
        }
    }
}
