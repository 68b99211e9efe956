namespace ServoUpdater
{
    /// <summary>
    /// S.BUS通信クラス (サーボのアプリケーション)
    /// </summary>
    class SBUS
    {
        // 送信ヘッダ
        const byte HEADER_SEND = 0xFA;
        // 受信ヘッダ
        const byte HEADER_RECV = 0xFD;
        // レジスタ読み込みコマンド
        const byte CMD_READ = 0x01;
        // レジスタ書き込みコマンド
        const byte CMD_WRITE = 0x02;
        // 書き込み保護レジスタ
        const byte ADDR_WRITE_PROTECTION = 0x10;
        // ブートモードレジスタ
        const byte ADDR_BOOT_MODE = 0x11;
        // フレーム長
        const int FRAME_SIZE = 5;

        /// <summary>
        /// USB通信クラス
        /// </summary>
        FTDICom _com = new FTDICom();

        /// <summary>
        /// 9.6Kbps (8bit / EVEN / ストップビット2) でポートを開く
        /// </summary>
        /// <returns>通信状態</returns>
        public bool OpenPort_9_6K()
        {
            return _com.OpenPort(9600, FTDICom.PARITY.EVEN, FTDICom.STOP_BIT.TWO);
        }

        /// <summary>
        /// ポートクローズ関数
        /// </summary>
        public void ClosePort()
        {
            _com.ClosePort();
        }

        /// <summary>
        /// 書き込み保護読み取り
        /// </summary>
        /// <returns>サーボ返答有無</returns>
        public bool Read_WriteProtection()
        {
            byte data = 0;
            return Transfer(CMD_READ, ADDR_WRITE_PROTECTION, ref data);
        }

        /// <summary>
        /// 書き込み保護有効
        /// </summary>
        /// <returns>書き込み結果</returns>
        public bool Enable_WriteProtection()
        {
            return WriteRegister(ADDR_WRITE_PROTECTION, 0x01);
        }

        /// <summary>
        /// ブートモード有効 (サーボはISPブートローダで再起動する)
        /// </summary>
        /// <returns>書き込み結果</returns>
        public bool Enable_BootMode()
        {
            return WriteRegister(ADDR_BOOT_MODE, 0x01);
        }

        /// <summary>
        /// レジスタ書き込み (返答が書いた値と同じなら成功)
        /// </summary>
        private bool WriteRegister(byte addr, byte value)
        {
            byte data = value;
            if (!Transfer(CMD_WRITE, addr, ref data))
                return false;

            return data == value;
        }

        /// <summary>
        /// フレーム送信と返答受信
        /// </summary>
        /// <param name="data">送信データ / 返答データ</param>
        /// <returns>正しい返答の有無</returns>
        private bool Transfer(byte cmd, byte addr, ref byte data)
        {
            // 0xFA, CMD, ADDR, DATA, SUM (SUM = CMD ^ ADDR ^ DATA)
            byte[] send = new byte[] { HEADER_SEND, cmd, addr, data, (byte)(cmd ^ addr ^ data) };
            if (!_com.SendData(send))
                return false;

            // 送信エコーを読み捨てて返答を受信
            byte[] answer = new byte[FRAME_SIZE];
            if (!_com.ReadData(ref answer, send.Length))
                return false;

            // 0xFD, CMD, ADDR, DATA, SUM
            if (answer[0] != HEADER_RECV || answer[1] != cmd || answer[2] != addr)
                return false;
            if (answer[4] != (byte)(answer[1] ^ answer[2] ^ answer[3]))
                return false;

            data = answer[3];
            return true;
        }
    }
}
