// Stand-in for FTDI's FTD2XX_NET.dll (the .NET wrapper of the D2XX driver), together with the
// USB adapter and the servo on its wire, none of which are to be had here. It holds only the
// members that FTDICom calls. Every byte written comes back as echo; the simulated servo answers
// S.BUS frames in its application and Nuvoton ISP packets in its boot loader, each only on the
// line settings that mode uses. With a real adapter, reference FTDI's FTD2XX_NET.dll instead.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_DEVICE_NOT_FOUND = 2,
            FT_DEVICE_NOT_OPENED = 3,
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint ID;
        }

        // The servo lives as long as the process.
        /// <summary>
        /// Whether the servo is in its ISP boot loader (tests may set it).
        /// </summary>
        public static bool InBootLoader;
        /// <summary>
        /// The firmware bytes the servo holds (tests may set it).
        /// </summary>
        public static byte[] APROM = new byte[0];
        static byte[] registers = new byte[256];
        static uint lastCommand;
        static int writeAddress;

        // This handle's line settings and receive queue.
        bool open;
        uint baudRate;
        byte stopBits;
        byte parity;
        Queue<byte> received = new Queue<byte>();

        public bool IsOpen
        {
            get { return open; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 1;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            devicelist[0] = new FT_DEVICE_INFO_NODE { ID = 0x04036015 };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            if (index != 0)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;

            open = true;
            received.Clear();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            stopBits = StopBits;
            parity = Parity;
            return open ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            baudRate = BaudRate;
            return open ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            return open ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Close()
        {
            open = false;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (!open)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            // Each Write is one frame; the single wire echoes it, then the servo may answer.
            byte[] frame = new byte[numBytesToWrite];
            Array.Copy(dataBuffer, frame, numBytesToWrite);
            byte[] answer = null;
            if (baudRate == 9600 && InBootLoader && parity == 0 && stopBits == 0)
                answer = IspAnswer(frame);
            else if (baudRate == 9600 && !InBootLoader && parity == 2 && stopBits == 2)
                answer = SbusAnswer(frame);

            foreach (byte b in frame)
                received.Enqueue(b);
            if (answer != null)
                foreach (byte b in answer)
                    received.Enqueue(b);

            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            if (!open)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            // Fewer bytes than asked for, as after a read timeout, when the queue runs short.
            numBytesRead = 0;
            while (numBytesRead < numBytesToRead && received.Count > 0)
                dataBuffer[numBytesRead++] = received.Dequeue();
            return FT_STATUS.FT_OK;
        }

        // S.BUS: 0xFA, CMD, ADDR, DATA, CMD^ADDR^DATA; answer 0xFD, CMD, ADDR, value, sum.
        static byte[] SbusAnswer(byte[] f)
        {
            if (f.Length != 5 || f[0] != 0xFA || f[4] != (byte)(f[1] ^ f[2] ^ f[3]))
                return null;
            if (f[1] == 0x02)
                registers[f[2]] = f[3];
            else if (f[1] != 0x01)
                return null;

            byte value = registers[f[2]];
            // Boot mode register set: the servo restarts into its boot loader.
            if (f[1] == 0x02 && f[2] == 0x11 && f[3] == 0x01)
                InBootLoader = true;
            return new byte[] { 0xFD, f[1], f[2], value, (byte)(f[1] ^ f[2] ^ value) };
        }

        // Nuvoton ISP: 64-byte packets; answer = 16-bit sum of the request, packet number + 1.
        static byte[] IspAnswer(byte[] p)
        {
            if (p.Length != 64)
                return null;

            uint cmd = Word(p, 0);
            if (cmd == 0xAB)
            {
                // CMD_RUN_APROM: back to the application, no answer.
                InBootLoader = false;
                registers[0x11] = 0;
                using (MD5 md5 = MD5.Create())
                    Console.Error.WriteLine("stand-in servo: running APROM of {0} bytes, MD5 {1}", APROM.Length,
                        BitConverter.ToString(md5.ComputeHash(APROM)).Replace("-", "").ToLowerInvariant());
                return null;
            }
            if (cmd == 0xA0)
            {
                // CMD_UPDATE_APROM: start address, length, then 48 bytes of data.
                APROM = new byte[Word(p, 12)];
                writeAddress = 0;
                Fill(p, 16, 48);
            }
            else if (cmd == 0x00 && lastCommand == 0xA0)
            {
                Fill(p, 8, 56);
            }
            if (cmd != 0x00)
                lastCommand = cmd;

            byte[] answer = new byte[64];
            uint sum = 0;
            foreach (byte b in p)
                sum += b;
            uint number = Word(p, 4) + 1;
            answer[0] = (byte)sum;
            answer[1] = (byte)(sum >> 8);
            for (int i = 0; i < 4; i++)
                answer[4 + i] = (byte)(number >> (8 * i));
            return answer;
        }

        static void Fill(byte[] p, int index, int count)
        {
            int n = Math.Min(count, APROM.Length - writeAddress);
            Array.Copy(p, index, APROM, writeAddress, n);
            writeAddress += n;
        }

        static uint Word(byte[] p, int index)
        {
            return (uint)(p[index] | (p[index + 1] << 8) | (p[index + 2] << 16) | (p[index + 3] << 24));
        }
    }
}
