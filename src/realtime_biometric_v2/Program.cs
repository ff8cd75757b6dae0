/*
 * Pulls attendance punches from networked biometric devices and stores them in a MySQL table
 * `cdtr`, using paths set up by Main from device.conf, time.conf and sql.conf. Main starts one
 * thread per device to register for live punch events. Each event's handler spawns a thread that
 * inserts the punch right away. Main's loop then wakes once per second. When the clock matches a
 * time.conf entry, it downloads every device's full log through LoadDevice into write_to_sql,
 * which keeps only current-half-month records and skips ones already stored to the minute. The
 * static hostInfo, dev_list and time_list are filled once by Main before any thread starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data.Common;

using MySql;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.IO;

using zkemkeeper;

namespace realtime_biometric_v2
{
    partial class Program
    {
        /// <summary>
        /// Set only by Main from sql.conf; CreateConnection reads it on every call, so it must be
        /// assigned before any database work.
        /// </summary>
        static HostInfo hostInfo;
        static List<Device> dev_list;
        /// <summary>
        /// Each entry is a raw time.conf line compared verbatim against the clock formatted as
        /// "HH:mm:ss".
        /// </summary>
        static List<TimeInfo> time_list;
        /// <summary>
        /// One punch with three renderings of its timestamp: date to the second, time to the
        /// minute, and date_only as year-month-day.
        /// </summary>
        private class EmpInfo
        {
            public string enroll;
            public string date;
            public string time;
            public string date_only;

            public EmpInfo(string enroll, string date, string time, string date_only)
            {
                this.enroll = enroll;
                this.date = date;
                this.time = time;
                this.date_only = date_only;
            }
        }
        private class HostInfo
        {
            public string host;
            public string user;
            public string password;
            public string database;

            public HostInfo(string host, string user, string password, string database)
            {
                this.host = host;
                this.user = user;
                this.password = password;
                this.database = database;
            }
        }
        private class Device
        {
            public string name;
            public string ip;
            public int port;
            public Device(string name, string ip, int port)
            {
                this.name = name;
                this.ip = ip;
                this.port = port;
            }
        }
        private class TimeInfo
        {
            public string time;
            public TimeInfo(string time)
            {
                this.time = time;
            }
        }

        /// <summary>
        /// Pads 0 to 9 to two digits, so 7 becomes "07"; values of 10 or more, such as a four-digit
        /// year, and negatives are returned unchanged.
        /// </summary>
        static string zero(int n)
        {
            if (n >= 10 || n < 0)
            {
                return Convert.ToString(n);
            }
            return "0" + Convert.ToString(n);
        }
        /// <summary>
        /// Builds a new, unopened connection each call from hostInfo; callers open and close it
        /// themselves.
        /// </summary>
        static MySqlConnection CreateConnection()
        {
            string host = hostInfo.host;
            string database = hostInfo.database;
            string user = hostInfo.user;
            string password = hostInfo.password;

            string connectionString;
            MySqlConnection sqlConnection;

            connectionString = "SERVER=" + host + ";" + "DATABASE=" +
            database + ";" + "UID=" + user + ";" + "PASSWORD=" + password;
            sqlConnection = new MySqlConnection(connectionString);
            return sqlConnection;
        }
        /// <summary>
        /// Opens and closes one connection to report reachability; the exception is printed rather
        /// than rethrown, so the result is simply false.
        /// </summary>
        static bool test_connection()
        {
            bool isConnected = false;
            MySqlConnection sqlConnection = null;
            try
            {
                sqlConnection = CreateConnection();
                sqlConnection.Open();
                isConnected = true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                if (sqlConnection != null)
                    sqlConnection.Close();
            }

            return isConnected;
        }
        /// <summary>
        /// The range check uses today's day of month: up to the 15th it accepts days 1 through
        /// today, after that 16 through today. On day 20, for example, only records dated days 16
        /// to 20 of the current month are kept.
        /// </summary>
        static void write_to_sql(List<EmpInfo> data, string name)
        {
            MySqlConnection sqlConnection = CreateConnection();
            try
            {
                sqlConnection.Open();

                Console.WriteLine(name + " Pushing data to storage");
                int n = data.Count;

                // Splitting the "yyyy-MM-dd" string gives year, month and day parts reused below
                // to build the comparison dates.
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                string[] raw_date = today.Split('-');
                int c_day = Convert.ToInt32(raw_date[2]);
                int first_day = 1;

                if (c_day > 15)
                {
                    first_day = 16;
                }

                for (int i = 0; i < n; i++)
                {
                    string uid = data[i].enroll;
                    string date_t = data[i].date;
                    string time_t = data[i].time;
                    string date_only_t = data[i].date_only;

                    bool in_range = false;
                    // Builds each accepted date with the same zero-padded format LoadDevice uses,
                    // so the string equality test lines up; records from other months never match.
                    for (int j= first_day; j <= c_day; j++)
                    {
                        string id = raw_date[0] + "-" + raw_date[1] + "-" + zero(j);

                        if(date_only_t == id)
                        {
                            in_range = true;
                            break;
                        }
                    }

                    if (in_range)
                    {
                        // Duplicate check is at minute precision: date_format trims the stored
                        // value to "yyyy-MM-dd HH:mm" to match the record's time field, so a
                        // second punch by the same enroll in the same minute is not inserted.
                        MySqlCommand command = new MySqlCommand("select enroll, date_t from cdtr where enroll = @enroll and date_format(date_t, '%Y-%m-%d %H:%i') = @time ", sqlConnection);
                        command.Parameters.AddWithValue("@enroll", uid);
                        command.Parameters.AddWithValue("@time", time_t);
                        MySqlDataReader reader = command.ExecuteReader();

                        bool already_stored = reader.Read();

                        // The reader must be closed before the insert can run on this same
                        // connection.
                        reader.Close();

                        if (!already_stored)
                        {
                            // Stores the full to-the-second date, though the lookup above compared
                            // only to the minute.
                            command = new MySqlCommand("insert into cdtr(enroll, date_t) values(@enroll, @date)", sqlConnection);
                            command.Parameters.AddWithValue("@enroll", uid);
                            command.Parameters.AddWithValue("@date", date_t);
                            command.ExecuteNonQuery();
                        }
                    }
                }
                Console.WriteLine(name + " Finished!");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                if (sqlConnection != null)
                    sqlConnection.Close();
            }
        }
        /// <summary>
        /// Downloads the device's entire stored log on each call, so filtering to the current half
        /// month and the duplicate check both fall to write_to_sql.
        /// </summary>
        static void LoadDevice(string name, string ip, int port)
        {
            Console.WriteLine("Connecting {0} {1}:{2}", name, ip, port);
            CZKEM axCZKEM1 = new CZKEM();

            bool connected_dev = axCZKEM1.Connect_Net(ip, port);
            if (connected_dev)
            {
                Console.WriteLine(name + " Connected!");
                Console.WriteLine(name + " Reading Logs....");

                if (axCZKEM1.ReadGeneralLogData(1))//read all the attendance records to the memory
                {
                    string dwEnrollNumber;
                    int dwVerifyMode;
                    int dwInOutMode;
                    int dwYear;
                    int dwMonth;
                    int dwDay;
                    int dwHour;
                    int dwMinute;
                    int dwSecond;
                    int dwWorkcode = 0;

                    List<EmpInfo> emp_list = new List<EmpInfo>();


                    // Each call yields the next record from the buffer loaded above and returns
                    // false when none remain, which ends the loop.
                    while (axCZKEM1.SSR_GetGeneralLogData(1, out dwEnrollNumber, out dwVerifyMode,
                                out dwInOutMode, out dwYear, out dwMonth, out dwDay, out dwHour, out dwMinute, out dwSecond, ref dwWorkcode))
                    {
                        
                        string t_date = (zero(dwYear) + "-" + zero(dwMonth) + "-" + zero(dwDay) + " " + zero(dwHour) + ":" + zero(dwMinute) + ":" + zero(dwSecond));
                        string t_time = (zero(dwYear) + "-" + zero(dwMonth) + "-" + zero(dwDay) + " " + zero(dwHour) + ":" + zero(dwMinute));
                        string t_date_only = (zero(dwYear) + "-" + zero(dwMonth) + "-" + zero(dwDay));

                        EmpInfo empi = new EmpInfo(dwEnrollNumber, t_date, t_time, t_date_only);
                        emp_list.Add(empi);
                    }
                    write_to_sql(emp_list, name);
                }
                // Disconnects only after write_to_sql has finished with the downloaded records.
                axCZKEM1.Disconnect();
            }
            else
            {
                Console.WriteLine("{0} Failed: {2}:{3}", name, name, ip, port);
            }
        }
        /// <summary>
        /// Runs on its own thread per device. It connects, registers for events and attaches
        /// z_OnAttTransactionEx, then returns; later punches arrive through that handler.
        /// </summary>
        static void realtime_worker(Object param)
        {
            // Receives the copy of the Device that Main created for this thread.
            Device device = (Device)param;
            CZKEM axCZKEM1 = new CZKEM();

            bool connected_dev = axCZKEM1.Connect_Net(device.ip, device.port);
            if (connected_dev && axCZKEM1.RegEvent(1, 65535))
            {
                axCZKEM1.OnAttTransactionEx += new _IZKEMEvents_OnAttTransactionExEventHandler(z_OnAttTransactionEx);
                Console.WriteLine(device.name + " Connected for real time!");
            }
            else
            {
                Console.WriteLine("{0} Failed: {1}:{2}", device.name, device.ip, device.port);
            }
        }
        /// <summary>
        /// Configuration is read once at start-up; a missing file makes File.ReadAllLines or
        /// ReadAllText throw before anything runs.
        /// </summary>
        static void Main(string[] args)
        {
            /*
             * Should you want to change the configuration file
             * please edit device.conf
             */

            string[] configs = File.ReadAllLines(@"device.conf");
            int i = 0;
            dev_list = new List<Device>();
            time_list = new List<TimeInfo>();

            string[] device_fields;
            for (; i < configs.Length; i++)
            {
                string conf = configs[i];
                device_fields = conf.Split(';');

                // Lines with fewer than three ';' fields are skipped; a non-numeric port makes
                // Convert.ToInt32 throw and stops start-up.
                if (device_fields.Length > 2)
                {
                    string name = device_fields[0];
                    string ip = device_fields[1];
                    int port = Convert.ToInt32(device_fields[2]);

                    dev_list.Add(new Device(name, ip, port));
                }
            }
            // Lines are stored untrimmed, so an entry only fires if it is exactly in "HH:mm:ss"
            // form.
            string[] time_config = File.ReadAllLines(@"time.conf");
            i = 0;

            for (; i < time_config.Length; i++)
            {
                time_list.Add(new TimeInfo(time_config[i]));
            }


            string sql_config = File.ReadAllText(@"sql.conf");
            // Expected field order is host;database;user;password, each trimmed.
            string[] str_sql_config = sql_config.Split(';');

            if (str_sql_config.Length >= 4)
            {
                Console.WriteLine("sql valid!");

                string host = str_sql_config[0].Trim();
                string db = str_sql_config[1].Trim();
                string user = str_sql_config[2].Trim();
                string pass = str_sql_config[3].Trim();

                // HostInfo's constructor takes database last, so db is passed in the fourth
                // position.
                hostInfo = new HostInfo(host, user, pass, db);

            } else
            {
                Console.WriteLine("sql.conf is invalid");
                return;
            }

            Console.WriteLine("System Started!");

            // A failed test is only reported; threads and the scheduler start regardless.
            if (!test_connection())
            {
                Console.WriteLine("Mysql Connection not connected!");
            }

            // Starts at 1, so the printed total counts this main thread plus one per device.
            int th_count = 1;
            Console.WriteLine("Thread Started!");
            for (int t = 0; t < dev_list.Count; t++)
            {
                Thread th = new Thread(realtime_worker);
                th.Start(new Device(dev_list[t].name,dev_list[t].ip,dev_list[t].port));
                th_count++;
            }
            Console.WriteLine("Total Thread: {0} running", th_count);
            Console.WriteLine("Downloader Started!");
            while (true)
            {
                loop();
                
                    // Sleeps to the next whole-second boundary; at .300 ms past it waits 700 ms,
                    // so loop normally runs once per clock second.
                    Thread.Sleep(1000 - DateTime.Now.Millisecond);
            }
        }
        /// <summary>
        /// Thread body for one live punch: opens its own connection and inserts the to-the-second
        /// date with no duplicate check.
        /// </summary>
        static void sql_realtime(Object param)
        {
            EmpInfo empInfo = (EmpInfo)param;

            MySqlConnection sqlConnection = null;
            try
            {
                sqlConnection = CreateConnection();
                sqlConnection.Open();

                MySqlCommand command = new MySqlCommand("insert into cdtr(enroll, date_t) values(@enroll, @date)", sqlConnection);
                command.Parameters.AddWithValue("@enroll", empInfo.enroll);
                command.Parameters.AddWithValue("@date", empInfo.date);
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            finally
            {
                if (sqlConnection != null)
                    sqlConnection.Close();
            }
        }

        /// <summary>
        /// Formats the event's fields with the same zero-padding as LoadDevice. It hands the insert
        /// to a new thread, and t_date also fills date_only, which sql_realtime never reads.
        /// </summary>
        private static void z_OnAttTransactionEx(string EnrollNumber, int IsInValid, int AttState, int VerifyMethod, int Year, int Month, int Day, int Hour, int Minute, int Second, int WorkCode)
        {
            string t_date = (zero(Year) + "-" + zero(Month) + "-" + zero(Day) + " " + zero(Hour) + ":" + zero(Minute) + ":" + zero(Second));
            string t_time = (zero(Year) + "-" + zero(Month) + "-" + zero(Day) + " " + zero(Hour) + ":" + zero(Minute));

            Thread th = new Thread(sql_realtime);
            th.Start(new EmpInfo(EnrollNumber, t_date, t_time, t_date));

        }
        /// <summary>
        /// Runs all device downloads synchronously inside the calling second for each time_list
        /// entry equal to the current "HH:mm:ss".
        /// </summary>
        static void loop()
        {

            DateTime n = DateTime.Now;
            string time = n.ToString("HH:mm:ss");
            
            if (time_list.Count >= 1)
            {
                for(int j = 0;j < time_list.Count; j++)
                {
                    if (time == time_list[j].time)
                    {
                        for (int i = 0; i < dev_list.Count; i++)
                        {
                            string name = dev_list[i].name;
                            string ip = dev_list[i].ip;
                            int port = dev_list[i].port;

                            // Devices are downloaded one after another, each with its own
                            // connection.
                            LoadDevice(name, ip, port);
                        }
                        Console.WriteLine("Done!");
                    }
                }
               
            }


        }
    }
}
