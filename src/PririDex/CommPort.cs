using System;
using System.IO.Ports;

// Serial Communication Port

namespace PririDex
{
    class CommPort
    {
        SerialPort port;

        public int PortNum;
        public int BaudRate;
        public int ReadTimeout;

        public bool Opened
        {
            get { return port != null && port.IsOpen; }
        }

        //Opens "COM" + PortNum: 8 data bits, no parity, one stop bit, no handshake
        public void Open()
        {
            port = new SerialPort("COM" + PortNum, BaudRate, Parity.None, 8, StopBits.One);
            port.Handshake = Handshake.None;
            port.ReadTimeout = ReadTimeout;
            port.NewLine = "\r\n";
            port.Open();
        }

        public void Close()
        {
            port.Close();
        }

        public void Write(string OutString)
        {
            port.Write(OutString);
        }

        public void Write(byte[] OutBytes)
        {
            port.Write(OutBytes, 0, OutBytes.Length);
        }

        //The bytes that arrive, at most count; empty when none comes within ReadTimeout
        public byte[] Read(int count)
        {
            byte[] InBytes = new byte[count];
            int received;

            try
            {
                received = port.Read(InBytes, 0, count);
            }
            catch (TimeoutException)
            {
                received = 0;
            }

            Array.Resize(ref InBytes, received);
            return InBytes;
        }

        //One byte as a one-character string; "" when none comes within ReadTimeout
        public string Read()
        {
            byte[] InBytes = Read(1);

            if (InBytes.Length == 0)
                return "";
            return ((char)InBytes[0]).ToString();
        }

        //The next line, without its line ending
        public string ReadLine()
        {
            return port.ReadLine();
        }
    }
}
