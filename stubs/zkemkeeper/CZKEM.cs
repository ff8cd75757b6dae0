// Stand-in for the device maker's zkemkeeper SDK, a Windows COM library that can't be had here:
// CZKEM with only the members the program calls, talking TCP to the stand-in device in stubs/device.
// A record carries an enroll number and a time only; verify mode, in/out mode, work code and IsInValid are 0.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace zkemkeeper
{
    public class CZKEM
    {
        private StreamReader reader;
        private StreamWriter writer;
        private Queue<string> records = new Queue<string>();

        public event _IZKEMEvents_OnAttTransactionExEventHandler OnAttTransactionEx;

        public bool Connect_Net(string IPAdd, int Port)
        {
            try
            {
                NetworkStream stream = new TcpClient(IPAdd, Port).GetStream();
                reader = new StreamReader(stream);
                writer = new StreamWriter(stream) { AutoFlush = true };
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Disconnect()
        {
            reader.Close();
        }

        public bool ReadGeneralLogData(int dwMachineNumber)
        {
            try
            {
                writer.WriteLine("LOG");
                string line;
                while ((line = reader.ReadLine()) != null && line != "")
                {
                    records.Enqueue(line);
                }
                return line != null;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public bool SSR_GetGeneralLogData(int dwMachineNumber, out string dwEnrollNumber, out int dwVerifyMode, out int dwInOutMode, out int dwYear, out int dwMonth, out int dwDay, out int dwHour, out int dwMinute, out int dwSecond, ref int dwWorkCode)
        {
            DateTime time = DateTime.MinValue;
            dwEnrollNumber = records.Count > 0 ? Parse(records.Dequeue(), out time) : null;
            dwVerifyMode = 0;
            dwInOutMode = 0;
            dwWorkCode = 0;
            dwYear = time.Year;
            dwMonth = time.Month;
            dwDay = time.Day;
            dwHour = time.Hour;
            dwMinute = time.Minute;
            dwSecond = time.Second;
            return dwEnrollNumber != null;
        }

        /// <summary>
        /// EventMask is ignored in this stub, which streams every appended punch. In the SDK, the
        /// mask selects which kinds of event the device reports.
        /// </summary>
        public bool RegEvent(int dwMachineNumber, int EventMask)
        {
            try
            {
                writer.WriteLine("REG");
            }
            catch (IOException)
            {
                return false;
            }
            Thread listener = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        DateTime time;
                        string enroll = Parse(line, out time);
                        if (OnAttTransactionEx != null)
                            OnAttTransactionEx(enroll, 0, 0, 0, time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, 0);
                    }
                }
                catch (IOException)
                {
                }
            });
            listener.IsBackground = true;
            listener.Start();
            return true;
        }

        // A record is "enroll;yyyy-MM-dd HH:mm:ss".
        private static string Parse(string line, out DateTime time)
        {
            string[] fields = line.Split(';');
            time = DateTime.ParseExact(fields[1].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return fields[0].Trim();
        }
    }
}
