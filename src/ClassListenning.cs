/*
 * Runs a TCP license server that hands out concurrent-use seats according to a station limit
 * stored on a HASP key. StartListenning starts a 20-second timer, reads port, logging and
 * keep-alive settings from a text file, then blocks forever, giving each accepted connection its
 * own thread. Each thread reads one request, turns its first three bytes into a command in
 * AnaliseCommand and sends back a short ASCII reply before closing. Clients are tracked in the
 * static DataTable MyIPs, where a row is flagged Deleted rather than removed, so later adds can
 * reuse it. The static fields, MyIPs included, are shared by every handler thread and the timer
 * callback.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using Aladdin.HASP;
using System.Data;
using System.IO;
using SafeNet.Sentinel;
using System.Data.SqlClient;
using System.Diagnostics;


namespace TormeZa
{
    /// <summary>
    /// All state and helpers are static, so the instance is only a way to call StartListenning;
    /// several instances would share one client table.
    /// </summary>
    public class ClassListenning
    {

        #region variables

        static string LastError = "";
        /// <summary>
        /// Reply-ready error text from the HASP helpers, such as "0/", "N/", "V/" or "103. ...".
        /// GetHASP_MEMO empties it on entry, so callers test for a non-empty value right after that
        /// call to detect a failed read.
        /// </summary>
        static string haspLastError = "";
        static int haspOptions;
        /// <summary>
        /// Created on the first DetectHASPDriver call and reused after that; connect is called on
        /// every use.
        /// </summary>
        static AdminApi adminApi = null;
        /// <summary>
        /// Created on the first CheckHASP call; the other HASP helpers call methods on it and
        /// expect CheckHASP to have run before them.
        /// </summary>
        static Hasp hasp = null;
        /// <summary>
        /// The most recent HaspStatus from whichever HASP call last assigned it; it is also written
        /// into log lines and error strings.
        /// </summary>
        static HaspStatus status;
        static HaspFeature feature = HaspFeature.Default;
        /// <summary>
        /// Login scope passed to Hasp.Login, limiting the search for keys to the license manager on
        /// the local host.
        /// </summary>
        static string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><haspscope>    <license_manager hostname=\"localhost\" /></haspscope>";
        /// <summary>
        /// Scratch buffer shared by GetHASP_MEMO (16 bytes) and EncryptData (as long as the text it
        /// encrypts).
        /// </summary>
        static byte[] haspData = null;
        /// <summary>
        /// Last decrypted memo text, set by GetHASP_MEMO and SetHASP_MEMO.
        /// </summary>
        static string MemoReadBuffer = "";
        static string vendorCode = "YOUR_VENDOR_CODE";

        /// <summary>
        /// One row per client key, with columns added by position in StartListenning. Rows are
        /// never removed: column 4 (Deleted) set to true frees a seat, and RealAddClient reuses
        /// such rows before it appends new ones.
        /// </summary>
        static DataTable MyIPs = new System.Data.DataTable();
        /// <summary>
        /// Default TCP port, replaced by the first line of the settings file in SetProperties.
        /// </summary>
        static int PORT_Number = 1961;
        /// <summary>
        /// Gate for SaveServiceLog: while false, no event log entry is written at all.
        /// </summary>
        static bool SaveLog = false;
        /// <summary>
        /// Seconds a client may go without a request before the timer frees its seat. SetProperties
        /// resets any value outside 10..60 to 10.
        /// </summary>
        static int KeepAliveInterval = 10;

        static bool HASPExists = true;

        #endregion

        #region Timers
        /// <summary>
        /// Fires OnTimedEvent every 20 seconds on a thread-pool thread, alongside the client
        /// threads.
        /// </summary>
        static System.Timers.Timer aTimer = null;
        /// <summary>
        /// Working values for the stale-client check in OnTimedEvent; the OA3 branch declares
        /// locals with the same names instead of using these.
        /// </summary>
        static DateTime NowTime;
        static DateTime ClientTime;
        /// <summary>
        /// Assigned by each HandleClients call, which then reads the request from it.
        /// </summary>
        static NetworkStream clientNetStream = null;
        /// <summary>
        /// Used only to create the default settings file in SetProperties.
        /// </summary>
        static StreamWriter sw;
        #endregion

        #region Counters Update
        /// <summary>
        /// Station limit read on the previous timer tick. 0 means no limit has been recorded yet,
        /// so the first reading never counts as a change.
        /// </summary>
        static int PrevLimitOfStations = 0;
        /// <summary>
        /// Station limit read on the current timer tick, compared with PrevLimitOfStations.
        /// </summary>
        static int OnTimeLimitOfStations = 0;

        #endregion

        #region [Public] Listenning

        /// <summary>
        /// Call once; it never returns while the listener runs. The timer is enabled before the
        /// table has columns, which is harmless because OnTimedEvent returns at once while the
        /// table has no rows.
        /// </summary>
        public void StartListenning()
        {

            // 20000 ms, so a stale client can be dropped up to about KeepAliveInterval + 20
            // seconds after its last request.
            aTimer = new System.Timers.Timer(20000);
            // Hook up the Elapsed event for the timer.
            aTimer.Elapsed += OnTimedEvent;
            aTimer.Interval = 20000;
            aTimer.Enabled = true;

            // Must run before the listener is created so that a port read from the settings file
            // is the one bound.
            SetProperties(ref PORT_Number, ref SaveLog, ref KeepAliveInterval);
            
            // Order matters: every other method reads cells by index, 0 IPAddress, 1 NumberOfCopy,
            // 2 IsRemoteSession, 3 LastSession, 4 Deleted.
            MyIPs.Columns.Add("IPAddress", typeof(string));
            MyIPs.Columns.Add("NumberOfCopy", typeof(int));
            MyIPs.Columns.Add("IsRemoteSession", typeof(string));
            MyIPs.Columns.Add("LastSession", typeof(DateTime));
            MyIPs.Columns.Add("Deleted", typeof(Boolean));


            // Accepts connections on every local interface.
            TcpListener           listener = new TcpListener(IPAddress.Any, PORT_Number);
            try
            {
                listener.Start();
            }
            catch (Exception E)
            {
                // If the port cannot be bound, the method returns after writing to the console,
                // while the timer stays enabled.
                Console.WriteLine("listener.Start. Error :" + E.Message);
                return;
            }

            SaveServiceLog("Waiting for connections...");
            
            // Accept loop with no exit; each failure to accept or start a thread is logged, and
            // the loop keeps waiting.
            while (true)
            {
                try
                {
                    TcpClient tcpClient = listener.AcceptTcpClient();


                    // One new thread per connection, and each thread serves exactly one request.
                    Thread newThread = new Thread(new ParameterizedThreadStart(HandleClients));
                    newThread.Start(tcpClient);
                }
                catch(Exception E)
                {
                    SaveServiceLog("Erro in start handling:"+E.Message, true, true);
                }
            }
        
        }

        #endregion

        #region [Private] Handle INCOMING data and message

        /// <summary>
        /// Serves a single request: one Read of up to 4096 bytes, one reply, then the connection is
        /// closed. Only the bytes that first Read returns are treated as the request.
        /// </summary>
        private static void HandleClients(Object obj)
        {
            TcpClient tcpClient = (TcpClient)obj;

            clientNetStream = tcpClient.GetStream();

            byte[] message = new byte[4096];

            ASCIIEncoding encoder = new System.Text.ASCIIEncoding();

            int bytesRead = 0;
            try
            {
                // A failed read is logged and the thread ends without replying.
                bytesRead = clientNetStream.Read(message, 0, message.Length);
            }
            catch(Exception E)
            {
                SaveServiceLog("Erro in getting bytes:" + E.Message, true, true);
                return;
            }

            Socket client = tcpClient.Client;
            // Remote endpoint in host:port form; AnaliseCommand cuts it at the first colon so that
            // the client key does not change with the source port.
            string ClentAddress = tcpClient.Client.RemoteEndPoint.ToString();

            // bytesRead is 0 when the client closed without sending anything; no reply is sent
            // then.
            if (bytesRead == 0 || message.Length == 0)
                return;
            
            // The whole 4096-byte buffer is passed, so inside AnaliseCommand message.Length is
            // 4096 and every byte after bytesRead is zero.
            string response=  AnaliseCommand(message, ClentAddress);

            byte[] responseBytes = encoder.GetBytes(response);


            try
            {
                // Send failures are ignored; the connection is closed either way.
                client.Send(responseBytes);
            }
            catch 
            {
            }

            tcpClient.Close();

        }


        #endregion


        #region HASP tools


        /// <summary>
        /// Frees every seat at once by flagging each active row Deleted, so GetClientCount drops to
        /// 0. A failing row is logged and the loop moves on to the next.
        /// </summary>
        private static void RemoveAllUsers()
        {
            for (int i = 0; i < MyIPs.Rows.Count; i++)
            {
                try
                {
                    if (GetBooleanValue(MyIPs.Rows[i][4].ToString()) == false)
                        MyIPs.Rows[i][4] = true;
                }
                catch(Exception E)
                {
                    SaveServiceLog("remove all users from list. Error: [" + E.Message + "]", true, true);
                }
            }
        }


        /// <summary>
        /// Each tick first checks that the key and its station limit are still usable and then
        /// expires idle clients. Any failure of the key, or a change of limit, frees every seat.
        /// </summary>
        private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            SaveServiceLog("Check keepalive.", false, false, true);
            // Nothing to check or expire while no client has ever been added.
            if (MyIPs.Rows.Count == 0) return;


            if (CheckHASP() == true)
            {
                OnTimeLimitOfStations = 0;
                string HASPMEMO = GetHASP_MEMO();
                // An empty memo means the key file could not be read or decrypted, so no seat can
                // be backed by a license.
                if (HASPMEMO == "")
                {
                    RemoveAllUsers();
                    return;
                }

                try
                {
                    // GetLimitOfStations returns 0 on a short or non-numeric memo instead of
                    // throwing.
                    OnTimeLimitOfStations = GetLimitOfStations(HASPMEMO);
                    
                }
                catch 
                {
                    RemoveAllUsers();
                    return;
                }

                if (PrevLimitOfStations != 0)
                {
                    // A changed limit frees every seat, and clients must register again. Example:
                    // the previous tick read 5 and this one reads 10, so all rows are flagged,
                    // Prev becomes 10, and the next tick reading 10 passes on to the stale check.
                    if (PrevLimitOfStations != OnTimeLimitOfStations)
                    {
                        PrevLimitOfStations = OnTimeLimitOfStations;
                        RemoveAllUsers();
                        return;
                    }
                }
                PrevLimitOfStations = OnTimeLimitOfStations;
            }
            else
            {
                RemoveAllUsers();
                return;
            }


            try
            {

                NowTime = DateTime.Now;
                double DIFF = 0;
                for (int i = 0; i < MyIPs.Rows.Count; i++)
                {
                    if (GetBooleanValue(MyIPs.Rows[i][4].ToString()) == false)
                    {
                        try
                        {
                            // Rows with a minimum or maximum LastSession come back as now from
                            // GetDateTimeValue, so they never count as stale on this tick.
                            ClientTime = GetDateTimeValue((DateTime)MyIPs.Rows[i][3]);
                            DIFF = (NowTime - ClientTime).TotalSeconds;
                            // Example: with KeepAliveInterval 10, a client last seen 12.5 seconds
                            // ago gives DIFF 12.5 > 10 and its row is flagged Deleted; at exactly
                            // 10 it stays active.
                            if (DIFF > KeepAliveInterval)
                            {
                                MyIPs.Rows[i][4] = true;
                                SaveServiceLog("Check keepalive. Remove client [" + GetStringValue(MyIPs.Rows[i][0].ToString()) + "]", false, false, true);
                            }
                        }
                        catch
                        {
                        }
                    }


                }
            }
            catch 
            {
            }

        }

        /// <summary>
        /// Turns a request into the reply string. The first three bytes pick the command, and most
        /// replies take the form code + "/" with optional data after it. resmessage starts as "0",
        /// which is what an unknown command or OA9 returns.
        /// </summary>
        private static string AnaliseCommand(byte[] message,string pClentAddress)
        {
            #region STEPS
            // returns				1/ for operation complite  
            //		<op><cod> x xxx.xxx.xx.xx
            // <op> = OP

            //		<cod> = 0 for CheckHASP

            //		<cod> = 1 for CheckHASP and check concurency of client. For incrementing client's records
            //				 returns	0/ for no HASP 
            //							1/ for operation complite 
            //							197/ for limit license station 
            //							198/ for error of hasp
            //							199/ for more usage 
            //							200/ for operation bad complite 

            //		<cod> = 2 for decrementing client's records. 
            //				 returns				1/ for complite

            //		<cod> = 3 for get client and records information . returns 1;OA:pNumOfCopy;Session;spend_sec/  x n1 client , n2 copy records , xxx.xxx.xxx.xxx client address

            //		<cod> = 4 for returns all number of the HASP

            //		<cod> = 5 for KeepAlive.

            //		<cod> = 7 for encrypted Memo data

            //		<cod> = 8 for Set encrypted Memo data

            //		<cod> = 9 for reset lock data

            #endregion
            
            
            string command;
            string HASPMEMO = "";
            string resmessage = "0";
            string ClentAddress = pClentAddress;
            string IP = "";
            int LimitOfStations = 0;
            int ActualClientCount = 0;

            // Requests of three bytes or fewer get an empty reply.
            if (message.Length == 0)
            {
                resmessage = "1/";
                SaveServiceLog("message.Length == 0 .[" + resmessage + "]",true);
                return resmessage;
            }
            else if (message.Length <= 3)
            {
                SaveServiceLog("message.Length < 0 .[" + message + "]", true);
                return "";

            }

            // Each byte becomes one character, so "OA1" arrives as the bytes 'O','A','1'.
            command = System.Convert.ToChar(message[0]).ToString() + System.Convert.ToChar(message[1]).ToString() + System.Convert.ToChar(message[2]).ToString();

            // Cuts the port from host:port so that the client key is the host alone.
            int Loc = ClentAddress.IndexOf(":");
            if (Loc > 0)
                ClentAddress = ClentAddress.Substring(0, Loc);

            // For these commands a fourth byte 'R' means a bracketed tag follows. The bytes from
            // index 3 up to and including the first ']' are appended to the host, so one host can
            // hold several separate entries. Example: "OA1R[x]" from host h gives the key "hR[x]".
            if (command == "OA0" || command == "OA1" || command == "OA5" || command == "OA2")
            {
                try
                {
                    if (System.Convert.ToChar(message[3]).ToString() == "R")
                    {

                        IP = "";
                        for (int n = 3; n < message.Length; n++)
                        {
                            IP = IP + System.Convert.ToChar(message[n]).ToString();
                            if (System.Convert.ToChar(message[n]).ToString() == "]")
                                break;
                        }
                        ClentAddress = ClentAddress + IP;

                    }
                }
                catch (Exception E)
                {
                    // An indexing error is logged, and the command goes on with the plain host as
                    // its key.
                    SaveServiceLog("Command=" + command + ". catch Exception [" + E.Message + "]", true, true);
                }
            }
           
            switch (command)


            {
                #region OAD - Debug 
                // Connectivity probe; it does not touch the key.
                case "OAD":
                    {
                        resmessage = "1/";
                        break;
                    }
                #endregion

                #region 0 - Check the connection HASP

                case "OA0":
                    {

                        if (CheckHASP() == false)
                        {
                            // CheckHASP codes already end in "/" ("0/", "N/", "V/"), so they are
                            // sent as they are.
                            resmessage = haspLastError;

                            SaveServiceLog("OA0 - CheckHASP(). [" + resmessage + "]");
                            break;
                        }

                        resmessage = "1/";
                        break;
                    }
                #endregion

                #region 1 - Check concurency and put in list

                // Admits a client. The key must answer, the memo must read and the limit must be
                // at least 2. A host not yet active is refused with 199 once the active count
                // reaches the limit; an active host is always accepted and gets one more copy
                // counted. A successful reply carries the 16-character memo after "1/".
                case "OA1":
                    {
                        if (CheckHASP() == false)
                        {
                            resmessage = haspLastError + "/";
                            SaveServiceLog("OA1 - CheckHASP(). [" + resmessage + "]");
                            break;
                        }

                        LimitOfStations = 0;
                        #region get limit value from HASP DLL
                        HASPMEMO = GetHASP_MEMO();

                        // GetHASP_MEMO empties haspLastError first, so any text here comes from
                        // this read, and it is sent without a trailing "/".
                        if (haspLastError != "")
                        {
                            resmessage = haspLastError;
                            SaveServiceLog("OA1 - HASPMEMO = GetHASP_MEMO(). [" + resmessage + "]. Error [" + haspLastError + "]",false,true);
                            break;
                        }

                        try
                        {
                            LimitOfStations = GetLimitOfStations(HASPMEMO);
                        }
                        catch 
                        {
                            resmessage = "198/";
                            SaveServiceLog("OA1 - LimitOfStations = int.Parse(HASPMEMO.Substring(0, 5)). [" + resmessage + "]");
                            break;
                        }

                        // Example: memo characters 11-15 reading "00001" give a limit of 1, which
                        // is refused with 197.
                        if (LimitOfStations < 2)
                        {
                            resmessage = "197/";
                            SaveServiceLog("OA1 - LimitOfStations < 2. [" + resmessage + "]");
                            break;
                        }

                        #endregion

                        // Example: limit 3 with 3 active hosts; a fourth host gets 199, while one
                        // of the three asking again gets its NumberOfCopy raised by 1.
                        if (checkClientInList(ClentAddress) == false)
                        {
                            // This log line calls GetClientCount on its own, apart from the count
                            // used in the test below.
                            SaveServiceLog("OA1 - ClentAddress,GetClientCount , LimitOfStations  [" + ClentAddress + "," + GetClientCount() + "," + LimitOfStations + "]");
                            ActualClientCount = GetClientCount();
                            // -1 means counting failed in all three attempts inside
                            // GetClientCount.
                            if (ActualClientCount == -1)
                            {
                                resmessage = "199/";
                                break;
                            }
                            if (ActualClientCount >= LimitOfStations)
                            {
                                resmessage = "199/";
                                SaveServiceLog("OA1 - checkClientInList() [" + resmessage + "]");
                                break;
                            }
                        }



                        // addClient either increments an active row, refills a deleted row or
                        // appends a new one.
                        if (addClient(ClentAddress) == false)
                        {
                            resmessage = "200/";
                            break;
                        }

                        resmessage = "1/" + HASPMEMO;
                        break;

                    }
                #endregion

                #region 2 - decrement client's records

                // Releases one copy for the caller. The reply is "1/" even when the caller had no
                // active row.
                case "OA2":
                    {
                        deleteClient(ClentAddress);
                        resmessage = "1/";
                        break;
                    }

                #endregion

                #region 3 - get client list
                // Reports the seats in use as "1;count/" followed by
                // "key;copies;;seconds-since-last-request/" for each active row. The empty field
                // is where column 2 would go. Example: "1;2/hA;1;;3.5/hB;2;;7/".
                case "OA3":
                    {
                        ActualClientCount = GetClientCount();

                        resmessage = "1;" + ActualClientCount.ToString() + "/";

                            // Locals that hide the static NowTime and ClientTime, so this branch
                            // does not disturb the timer's values.
                            DateTime NowTime = DateTime.Now;
                            double DIFF = 0;
                            for (int i = 0; i < MyIPs.Rows.Count; i++)
                            {
                                if (GetBooleanValue(MyIPs.Rows[i][4].ToString()) == false)
                                {
                                    try
                                    {
                                        DateTime ClientTime = GetDateTimeValue((DateTime)MyIPs.Rows[i][3]);
                                        DIFF = (NowTime - ClientTime).TotalSeconds;

                                        resmessage = resmessage + GetStringValue(MyIPs.Rows[i][0].ToString()) + ";" + GetIntValue(MyIPs.Rows[i][1].ToString()) + ";;" + DIFF + "/";
                                    }
                                    catch(Exception E)
                                    {
                                        SaveServiceLog("keepalive list  [" + resmessage + "]. Error: [" + E.Message + "]"  , true, true);
                                    }
                                }

                            }


                        SaveServiceLog("OA3 [" + resmessage + "] . Count=" + MyIPs.Rows.Count.ToString(), false, false, true);

                        break;
                    }
                #endregion

                #region 4 - get number of licens
                // Returns the raw 16-character memo after "1/" without checking the limit.
                case "OA4":
                    {
                        if (CheckHASP() == false)
                        {
                            resmessage = haspLastError + "/";
                            SaveServiceLog("OA4 -  CheckHASP()  [" + resmessage + "]");
                            break;
                        }

                        HASPMEMO = GetHASP_MEMO();
                        if (haspLastError != "")
                        {
                            resmessage = haspLastError;
                            SaveServiceLog("OA4 -  HASPMEMO = GetHASP_MEMO()  [" + resmessage + "]");
                            break;
                        }
                        resmessage = "1/" + HASPMEMO;
                        break;
                    }
                #endregion
                   
                #region 5 - Check the Keep Alive
                // Keep-alive. An active host only has its LastSession refreshed. A host with no
                // active row, for example one the timer dropped, is admitted again under the same
                // checks as OA1, but the count is tested before the limit-under-2 check, and the
                // reply carries no memo.
                case "OA5":
                    {
                        if (KeepAlive(ClentAddress) == true)
                        {
                            resmessage = "1/";
                            break;
                        }
                        if (CheckHASP() == false)
                        {
                            resmessage = haspLastError;
                            SaveServiceLog("OA5 - CheckHASP(). [" + resmessage + "]");
                            break;
                        }

                        LimitOfStations = 0;
                        #region get limit value from HASP DLL
                        HASPMEMO = GetHASP_MEMO();

                        if (haspLastError != "")
                        {
                            resmessage = haspLastError;
                            SaveServiceLog("OA5 - HASPMEMO = GetHASP_MEMO(). [" + resmessage + "]. Error [" + haspLastError + "]" , true, true);
                            break;
                        }

                        try
                        {
                            LimitOfStations = GetLimitOfStations(HASPMEMO);
                        }
                        catch (Exception E)
                        {
                            resmessage = "198/";
                            SaveServiceLog("OA5 - LimitOfStations = int.Parse(HASPMEMO.Substring(0, 5)). [" + E.Message + "]", true, true);
                            break;
                        }

                        ActualClientCount = GetClientCount();
                        if (ActualClientCount == -1)
                        {
                            resmessage = "199/";
                            break;
                        }

                        // Example: limit 4 with 4 active rows and this host not among them gives
                        // 199.
                        if (ActualClientCount >= LimitOfStations)
                        {
                            resmessage = "199/";
                            break;
                        }

                        if (LimitOfStations < 2)
                        {
                            resmessage = "197/";
                            break;
                        }

                        #endregion

                        if (addClient(ClentAddress) == false)
                        {
                            resmessage = "200/";
                            break;
                        }
                        resmessage = "1/";

                        break;
                    }
                #endregion

                #region 7 - Read encrypted Memo hasp data

                // Returns the memo plus the key id, encrypted by the key, as decimal byte values
                // each preceded by a space. Example: encrypted bytes 12 and 200 give the reply "1/
                // 12 200".
                case "OA7":
                    {
                        if (CheckHASP() == false)
                        {
                            resmessage = haspLastError + "/";
                            SaveServiceLog("OA7 - CheckHASP(). [" + resmessage + "]");
                            break;
                        }

                        LimitOfStations = 0;
                        #region get limit value from HASP DLL
                        HASPMEMO = GetHASP_MEMO();

                        if (haspLastError != "")
                        {
                            resmessage = haspLastError;
                            SaveServiceLog("OA7 - HASPMEMO = GetHASP_MEMO(). [" + resmessage + "]");
                            break;
                        }

                        #endregion

                        #region get encrypted Memo data
                        // An empty id means Hasp.GetInfo failed.
                        string HASPID = GetHASPID();
                        if (HASPID == "")
                        {
                            resmessage = "107/";
                            SaveServiceLog("OA7 - HASPID = GetHASPID(). [" + resmessage + "]");
                            break;
                        }

                        string ResulMemo = EncryptData(HASPMEMO + HASPID);
                        if (ResulMemo == "")
                        {
                            resmessage = "107/";
                            SaveServiceLog("OA7 - EncryptData(). [" + resmessage + "]");
                            break;
                        }
                        #endregion

                        resmessage = "1/" + ResulMemo;
                        break;
                    }

                #endregion

                #region 8 - writing encrypted Memo hasp data


                 // Writes a new memo. The text after the fourth byte must be decimal byte values
                 // separated by single spaces, the same shape OA7 returns. Index 3 is skipped, so
                 // "OA8 12 200" yields the tokens "12" and "200".
                 case "OA8":
                    {
                       
                        if (message.Length <= 4)
                        {
                            resmessage = "1/0 Error in copy data to internal dimension!";
                            break;
                        }
       	                string Content="";
                        for (int n = 4; n < message.Length; n++)
                        {
                            Content = Content + System.Convert.ToChar(message[n]).ToString();
                        }
                        SaveServiceLog("OA8 Concatenation:" + Content);


                        // Every token must parse with byte.Parse, which means 0 to 255.
                        string[] values = Content.Split(' ');

                        byte[] ResultMemo = new byte[values.Length];

                        for (int t = 0; t < values.Length; t++)
                            ResultMemo[t] = byte.Parse(values[t]);

                        SaveServiceLog("OA8 Dim length:" + values.Length);
                        if (SetHASP_MEMO(ResultMemo) == false)
                        {
                            resmessage = haspLastError + "/";
                            break;
                        }

                        resmessage = "1/";
                        break;
                    }

                #endregion

                #region 9 - reset lock

                // Frees every seat; the reply stays the initial "0".
                case "OA9":
                    {
                        RemoveAllUsers();
                        break;
                    }
                    #endregion
            }

            return resmessage;

        }

        #endregion



        #region HASP[Tools]

        /// <summary>
        /// Accepts a memo block in the OA7 layout: the block is decrypted in place, its 16 memo
        /// characters are followed by a key id, and it is accepted only when that id equals the id
        /// of the key found now. The 16 memo bytes are then encrypted again and written to the
        /// read/write file. If the new limit is lower than the one read before the write, every
        /// seat is freed.
        /// </summary>
        private static bool SetHASP_MEMO(byte[] ResultMemo)
        {
            string MEMO="";
            int LastLimitOfStations = 0;

            SaveServiceLog("OA8 - Start writing.");

            if (CheckHASP() == true)
            {
                SaveServiceLog("OA8 - Start GetHASP_MEMO.");

                // The limit before the write is kept for the comparison at the end; it stays 0 if
                // the key or the memo cannot be read.
                MEMO = GetHASP_MEMO();
                if (MEMO == "")
                {
                    SaveServiceLog("OA8 - CheckHASP(). [" + haspLastError + "]");
                }
                else
                {
                    LastLimitOfStations = GetLimitOfStations(MEMO);
                }
                SaveServiceLog("OA8 - Get GetHASP_MEMO. TEMPStations=" + LastLimitOfStations);
            }
            else
            {
                SaveServiceLog("OA8 - CheckHASP(). [" + haspLastError + "]");
            }


            // Decrypt works in place, so from here on ResultMemo holds plain bytes.
            status = hasp.Decrypt(ResultMemo);
            if (status != HaspStatus.StatusOk)
            {
                SaveServiceLog("OA8 - error Decrypt().");
                return false;
            }

            MemoReadBuffer = System.Text.Encoding.ASCII.GetString(ResultMemo);
            string newHASPID = "";

            // At least 17 characters are required: 16 for the memo and at least one for the id.
            if (MemoReadBuffer.Length <= 16)
            {
                SaveServiceLog("OA8 - error MemoReadBuffer<=16");
                return false;
            }


            // Everything after the 16 memo characters is taken as the key id, matching OA7, which
            // encrypts memo + id.
            newHASPID = MemoReadBuffer.Substring(16);

            string oldHasp = GetHASPID();

            if (newHASPID != oldHasp)
            {
                SaveServiceLog("OA8 - 108/ =[" + newHASPID + "]!=[" + oldHasp + "]");
                haspLastError = "108/"+ResultMemo;
                return false;
            }

            SaveServiceLog("OA8 - Start writing");

            
            HaspFile file = hasp.GetFile(HaspFileId.ReadWrite);
            
            // Only the first 16 plain bytes are stored; the id is used for the check and is not
            // written.
            byte[] bytes = new byte[16];

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = ResultMemo[i];
            }

            // Encrypted again before writing, because GetHASP_MEMO decrypts whatever it reads from
            // the file.
            status = hasp.Encrypt(bytes);

            if (status != HaspStatus.StatusOk)
            {
                haspLastError = "OA8 - Failed to Encrypt data in write process.";
                return false;
            }


            status = file.Write(bytes, 0, bytes.Length);

            if (status != HaspStatus.StatusOk)
            {
                haspLastError = "OA8 - Failed Write to HASP";
                return false;
            }

            MEMO = GetHASP_MEMO();
            int ActualLimitOfStations = GetLimitOfStations(MEMO);

            // Example: the limit drops from 10 to 5, so every seat is freed and clients must
            // register again; a rise from 5 to 10 keeps the current seats.
            if (LastLimitOfStations > ActualLimitOfStations)
            {
                RemoveAllUsers();
            }


            return true;
        }

        /// <summary>
        /// The station limit is the 5 characters at offsets 11 to 15 of the 16-character memo.
        /// Example: a memo ending in "00025" gives 25. A shorter or non-numeric memo gives 0.
        /// </summary>
        private static int GetLimitOfStations(string HASPMEMO)
        {
            int LimitOfStations = 0;

            if (HASPMEMO.Length >= 16)
            {
                try
                {
                    LimitOfStations = int.Parse(HASPMEMO.Substring(11, 5));

                }
                catch  
                {
                }
            }

            return LimitOfStations;

        }

        /// <summary>
        /// True if some active row's key equals IPAddress exactly; flagged rows are not checked.
        /// </summary>
        private static bool checkClientInList(string IPAddress)
        {

            for (int i = 0; i < MyIPs.Rows.Count; i++)
            {
                
                if (GetBooleanValue(MyIPs.Rows[i][4].ToString()) == false)
                {
                    try
                    {
                        if (GetStringValue(MyIPs.Rows[i][0].ToString()) == IPAddress)
                            return true;

                    }
                    catch (Exception E)
                    {
                        SaveServiceLog("checkClientInList [" + IPAddress + "]. Error: [" + E.Message + "]", true, true);

                    }

                }

            }

            return false;
        }

        /// <summary>
        /// Counts active rows in up to three attempts and returns -1 only if all three fail; the
        /// callers turn -1 into reply 199.
        /// </summary>
        private static int GetClientCount()
        {
            int Res = RealGetClientCount();

            if (Res == -1) Res = RealGetClientCount();
            if (Res == -1) Res = RealGetClientCount();

            if (Res == -1)
                SaveServiceLog("ActualClientCount =-1. Error: [" + LastError.Trim() + "]");

            return Res;

        }

        /// <summary>
        /// Counts rows whose Deleted cell is false or empty. Any exception stops the count and
        /// returns -1, so GetClientCount tries again.
        /// </summary>
        private static int RealGetClientCount()
        {
            int Res = 0;
            if (MyIPs == null) return -1;

            for (int i = 0; i < MyIPs.Rows.Count; i++)
            {
                try
                {
                    if (GetBooleanValue(MyIPs.Rows[i][4].ToString()) == false)
                        Res++;
                }
                catch (Exception E)
                {
                    SaveServiceLog("GetClientCount. Error: [" + E.Message + "]", true, true);
                    return -1;

                }
                catch 
                {
                }
            }

            return Res;
        }

        /// <summary>
        /// Returns true if the first or the second attempt succeeds. When both fail, a third
        /// attempt is made and false is returned.
        /// </summary>
        private static bool addClient(string IPAddress)
        {

            if (RealAddClient(IPAddress, 1) == false)
            {
                if (RealAddClient(IPAddress, 2) == false)
                {
                    RealAddClient(IPAddress, 3);
                    return false;
                }
            }


            return true;
        }

        /// <summary>
        /// Three steps in order: raise NumberOfCopy and refresh LastSession on an active row with
        /// this key, else refill the first flagged row, else append a new row. TryNumber only goes
        /// into the log.
        /// </summary>
        private static bool RealAddClient(string IPAddress,int TryNumber)
        {
            int pNumOfCopy = 0;
            for (int i = 0; i < MyIPs.Rows.Count; i++)
            {
                try
                {
                    if (GetBooleanValue(MyIPs.Rows[i][4].ToString()) == false)
                    {
                        if (GetStringValue(MyIPs.Rows[i][0].ToString()) == IPAddress)
                        {

                            pNumOfCopy = (GetIntValue(MyIPs.Rows[i][1].ToString()));
                            MyIPs.Rows[i][3] = DateTime.Now;
                            pNumOfCopy = pNumOfCopy + 1;
                            MyIPs.Rows[i][1] = pNumOfCopy;

                            return true;

                        }
                    }

                }
                catch (Exception E)
                {
                    SaveServiceLog("I. addClient [" + IPAddress + "]. Error: [" + E.Message + "]", true, true);
                    return false;
                }
            }

            // Reusing flagged rows keeps the table from growing with every new client.
            for (int i = 0; i < MyIPs.Rows.Count; i++)
            {
                try
                {
                    if (GetBooleanValue(MyIPs.Rows[i][4].ToString()) == true)
                    {
                        SaveServiceLog("addClient in deleted record[" + IPAddress + "]");
                        MyIPs.Rows[i][0] = IPAddress;
                        MyIPs.Rows[i][1] = 1;
                        MyIPs.Rows[i][2] = "";
                        MyIPs.Rows[i][3] = DateTime.Now;
                        MyIPs.Rows[i][4] = false;
                        return true;
                    }
                }
                catch (Exception E)
                {
                    SaveServiceLog("II. addClient [" + IPAddress + "]. Error: [" + E.Message + "]" , true, true);
                    return false;
                }
            }

            try 
            {
                SaveServiceLog("addClient [" + IPAddress + "]");
                MyIPs.Rows.Add(IPAddress, 1, "",DateTime.Now, false);
                return true;
            }
            catch (Exception E)
            {
                SaveServiceLog("III. AddClient [" + IPAddress + "]. NumberOfCopy [" + pNumOfCopy.ToString() + "]. TryNumber[" + TryNumber.ToString() + "].  Error: " + E.Message.ToString(), true, true);
            }

            return false;
        }
  
        /// <summary>
        /// Refreshes LastSession of the active row with this key and returns true; it returns false
        /// when no such row exists or reading a row throws.
        /// </summary>
        private static bool KeepAlive(string IPAddress)
        {
            SaveServiceLog("KeepAlive proc. Count=" + MyIPs.Rows.Count);

            for (int i = 0; i < MyIPs.Rows.Count; i++)
            {
                if (GetBooleanValue(MyIPs.Rows[i][4].ToString()) == false)
                {
                    try
                    {
                        if (GetStringValue(MyIPs.Rows[i][0].ToString()) == IPAddress)
                        {
                            MyIPs.Rows[i][3] = DateTime.Now;
                            return true;
                        }
                    }
                    catch (Exception E)
                    {
                        SaveServiceLog("KeepAlive [" + IPAddress + "]. Error: [" + E.Message + "]" , true, true);
                        return false;
                    }

                }
            }

            return false;

        }

        /// <summary>
        /// Releases one copy: a row at 1 copy is flagged Deleted (its count stays 1 until reuse), a
        /// higher count drops by one. Example: 3 becomes 2, 1 frees the seat. Returns false when no
        /// active row matches.
        /// </summary>
        private static bool deleteClient(string IPAddress)
        {

            for (int i = 0; i < MyIPs.Rows.Count; i++)
            {
                if (GetBooleanValue(MyIPs.Rows[i][4].ToString()) == false)
                {
                    try
                    {
                        if (GetStringValue(MyIPs.Rows[i][0].ToString()) == IPAddress)
                        {
                            if (GetIntValue(MyIPs.Rows[i][1].ToString()) == 1)
                            {
                                MyIPs.Rows[i][4] = true;

                            }
                            else
                            {
                                int pNumOfCopy = GetIntValue(MyIPs.Rows[i][1].ToString());
                                pNumOfCopy = pNumOfCopy - 1;
                                MyIPs.Rows[i][1] = pNumOfCopy;
                            }

                            return true;
                        }
                    }
                    catch (Exception E)
                    {
                        SaveServiceLog("deleteClient. Error: [" + E.Message + "]", true, true);

                    }
                }
            }

            return false;
        }

        /// <summary>
        /// An empty cell (DBNull prints as "") counts as false, so an unset Deleted flag means
        /// active. Other text goes to bool.Parse, which takes "True" or "False" in any case and
        /// throws on anything else.
        /// </summary>
        private static bool GetBooleanValue(string SourceValue)
        {
            if (String.IsNullOrEmpty(SourceValue))
                return false;

            return bool.Parse(SourceValue);
        }

        /// <summary>
        /// Turns null into "" so that comparisons never see null.
        /// </summary>
        private static string GetStringValue(string SourceValue = "")
        {
            if (String.IsNullOrEmpty(SourceValue))
                return "";

            return SourceValue;
        }

        /// <summary>
        /// A missing, minimum or maximum time is replaced with now, which makes such a row look
        /// just seen.
        /// </summary>
        private static DateTime GetDateTimeValue(DateTime? SourceValue, Boolean Set_NOW_InCaseEmpty = true)
        {
            if (SourceValue.HasValue == false) return DateTime.Now;
            if (SourceValue == DateTime.MaxValue) return DateTime.Now;
            if (SourceValue == DateTime.MinValue) return DateTime.Now;

            return (DateTime)SourceValue;
        }

        /// <summary>
        /// Empty text gives 0; other text must parse as int or the call throws.
        /// </summary>
        private static int GetIntValue(string SourceValue)
        {
            if (String.IsNullOrEmpty(SourceValue))
                return 0;

            return int.Parse(SourceValue);
        }

        /// <summary>
        /// Creates the Hasp object once. An existing session answers GetSessionInfo with StatusOk.
        /// A broken session or a local communication error fails at once with "0/" and no new
        /// login. Otherwise a new login is tried, and AlreadyLoggedIn counts as success.
        /// </summary>
        private static bool CheckHASP()
        {
            if (hasp == null)
            {
                hasp = new Hasp(feature);
            }

            string InfoHasp = null;

            status = hasp.GetSessionInfo(Hasp.SessionInfo, ref InfoHasp);
            if (status == HaspStatus.StatusOk)
                return true;

            if (HaspStatus.BrokenSession == status || HaspStatus.LocalCommErr == status)
            {
                haspLastError = "0/";
                SaveServiceLog("CheckHASP(). - Key.Login(). staus=" + status);
                return false;
            }


            status = hasp.Login(vendorCode, scope);
            if (status == HaspStatus.AlreadyLoggedIn)
                return true;

            if (status != HaspStatus.StatusOk)
            {
                // On a failed login the driver check picks the code: a missing or older runtime
                // leaves "N/" or "V/" from DetectHASPDriver, and a runtime of 6.6 or later gives
                // "0/".
                if (DetectHASPDriver() == false)
                    return false;

                haspLastError = "0/";
                SaveServiceLog("CheckHASP(). - Key.Login(). staus=" + status);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks the local admin API on port 1947 for the license manager details and takes the text
        /// between the run-time package version tag and "&lt;/version&gt;". True when that version
        /// parses to 6.6 or more; otherwise "N/" if no version was found, or "V/" if one was found
        /// but is lower or cannot be parsed.
        /// </summary>
        private static bool DetectHASPDriver()
        {
            string verdetected = "";

            try
            {
            if (adminApi == null)
                adminApi = new AdminApi("localhost", 1947, "");

            adminApi.connect();
            string resultxml = "";

            adminApi.adminGet(
                        "",
                        "<admin>" +
                         " <license_manager>" +
                         "  <element name=\"*\" />" +
                         " </license_manager>" +
                         "</admin>",
                        ref resultxml);

            string versionTag = "<name>Run-time Package</name><version>";
            int Loc = resultxml.IndexOf(versionTag);
            if (Loc != -1)
            {
                int Loc2 = resultxml.IndexOf("</version>", Loc);
                    // Substring from just past the opening tag up to the closing tag, so its
                    // length is Loc2 minus the end of the tag.
                    verdetected = resultxml.Substring(Loc + versionTag.Length, Loc2 - (Loc + versionTag.Length));
                }


                // Double.Parse uses the current culture's number format.
                if (Double.Parse(verdetected) >= 6.6) return true;

            }
            catch
            {
            }

            if (verdetected == "")
            {
                haspLastError = "N/";
                SaveServiceLog("CheckHASP(). - Key.Login(). staus=" + status);
            }
            else
            {
                haspLastError = "V/";
                SaveServiceLog("CheckHASP(). - Key.Login(). staus=" + status);
            }

            return false;

        }

        /// <summary>
        /// Ends the HASP session if the Hasp object exists.
        /// </summary>
        private static void HASP_Logout()
        {
            if (hasp == null) return;
            status = hasp.Logout();

        }

        /// <summary>
        /// Prefixes "07" to a three-digit status. Example: 5 gives "07005".
        /// </summary>
        private static string StatusCode(int status)
        {
            string format = "07" + status.ToString("000");
            return format;
        }

        /// <summary>
        /// Reads the 16-byte read/write file, decrypts it in place with the key and returns it as
        /// 16 ASCII characters. On failure it returns "" and leaves a "103. ..." message in
        /// haspLastError.
        /// </summary>
        private static string GetHASP_MEMO()
        {
            haspLastError = "";
            haspData = new byte[16];
            HaspFile file;
            try
            {
            file = hasp.GetFile(HaspFileId.ReadWrite);
                if (status != HaspStatus.StatusOk)
                {
                    haspLastError = "103. GetFile. " + status;
                    return "";            
                }

            }
            catch (Exception E)
            {
                haspLastError = "103. GetFile. " + E.Message;
                
                return "";
            }

            try
            {
                MemoReadBuffer = "";
                
                    file.Read(haspData, 0, haspData.Length);

                    // The file holds encrypted bytes (see SetHASP_MEMO), so decryption is needed
                    // before the memo can be read.
                    status = hasp.Decrypt(haspData);
                    if (status != HaspStatus.StatusOk)
                    {
                        haspLastError = "103. Decrypt. " + status;
                        return "";
                    }

                
                MemoReadBuffer = System.Text.Encoding.ASCII.GetString(haspData);
                return MemoReadBuffer;


            }
            catch (Exception E)
            {
                haspLastError = "103. Decrypt. " + E.Message;
                return "";
            }

        }

        /// <summary>
        /// Asks Hasp.GetInfo for key ids and returns the value of the first hasp id attribute. On
        /// failure it returns "" and sets haspLastError to "107".
        /// </summary>
        private static string GetHASPID()
        {
                string HASPID = "";
                string infoScope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><haspscope/>";
                string format =
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                    "<haspformat root=\"hasp_info\">" +
                    "    <hasp>" +
                    "        <attribute name=\"id\" />" +
                    "        <attribute name=\"type\" />" +
                    "        <feature>" +
                    "            <attribute name=\"id\" />" +
                    "        </feature>" +
                    "    </hasp>" +
                    "</haspformat>";

                string info = null;
                status = Hasp.GetInfo(infoScope, format, vendorCode, ref info);

                if (status != HaspStatus.StatusOk)
                {
                    haspLastError = "107";
                    return "";            
                }

                // "hasp id=" is 8 characters and the opening quote is a 9th, so Loc1 + 9 is where
                // the id starts and Loc2 is its closing quote.
                int Loc1 = info.IndexOf("hasp id=");
                int Loc2 = info.IndexOf("\"", Loc1 + 9);
                HASPID = info.Substring(Loc1 + 9, Loc2 - Loc1 - 9);

                return HASPID;

        }


        /// <summary>
        /// Encrypts the ASCII bytes of the text with the key, in place in haspData, and writes each
        /// byte as a space followed by its decimal value. Example: bytes 7 and 255 give " 7 255".
        /// On failure it returns "" and sets haspLastError to "104".
        /// </summary>
        private static string EncryptData(string ResultMemo)
        {
            string bytesStr = "";
            haspData = System.Text.Encoding.ASCII.GetBytes(ResultMemo);


            status = hasp.Encrypt(haspData);

            if (status != HaspStatus.StatusOk)
            {
                haspLastError = "104";
                return "";
            }

            for (int i = 0; i < haspData.Length; i++)
            {
                bytesStr = bytesStr + " " + haspData[i];
            }
            return bytesStr;


        }

        #endregion

        #region SAVEVE to LOG file

        /// <summary>
        /// Settings live in TormeZa.txt in the temp folder. When the file is missing it is created
        /// with the current values and the method returns at once. Otherwise the first three lines
        /// are read in order as port, SaveLog and KeepAliveInterval, each taking the text after the
        /// first colon.
        /// </summary>
        private static void SetProperties(ref int PORT_Number, ref bool SaveLog, ref int KeepAliveInterval)
        {
            string TormeZa_Properties = "";

            try
            {
                TormeZa_Properties = Path.GetTempPath();

                if (File.Exists(TormeZa_Properties + "TormeZa.txt") == false)
                {
                    // The file holds the three settings in the same line order the reader expects.
                    sw = new StreamWriter(TormeZa_Properties + "TormeZa.txt", true, System.Text.ASCIIEncoding.ASCII);
                    sw.WriteLine("Port(TCP):" + PORT_Number);
                    sw.WriteLine("SaveLog:" + SaveLog);
                    sw.WriteLine("KeepAliveInterval(Seconds):" + KeepAliveInterval);
                    sw.Close();
                    SaveServiceLog("Create settings file: " + TormeZa_Properties + "TormeZa.txt", true);
                    return;
                }
            }
            catch (Exception E)
            {
                SaveServiceLog("Create settings file. Error:" + E.Message, true);
            }

            int i = 0;
            string aLine;
            // Fallbacks used when the file has fewer than three lines or cannot be read.
            string A_PORT_Number = "1961";
            string A_SaveLog = "False";
            string A_KeepAliveInterval = "10";

            try
            {
                StreamReader sr = new StreamReader(TormeZa_Properties + "TormeZa.txt");
                while ((aLine = sr.ReadLine()) != null)
                {
                    // Example: the first line "Port(TCP):2000" gives "2000".
                    if (i == 0)
                        A_PORT_Number = aLine.Substring(aLine.IndexOf(":") + 1);

                    if (i == 1)
                        A_SaveLog = aLine.Substring(aLine.IndexOf(":") + 1);

                    if (i == 2)
                        A_KeepAliveInterval = aLine.Substring(aLine.IndexOf(":") + 1);

                    i++;
                }
                
                sr.Close();
            }
            catch(Exception E)
            {
                SaveServiceLog("Read settings file. Error:" + E.Message, true);
            }

            try 
            {
                // A value that cannot be parsed leaves the setting unchanged.
                if (A_SaveLog != "") SaveLog = bool.Parse(A_SaveLog);
            }
            catch 
            {
            }

            try
            {
                if (A_PORT_Number != "") PORT_Number = int.Parse(A_PORT_Number);
            }
            catch
            {
            }

            try
            {
                if (A_KeepAliveInterval != "") KeepAliveInterval = int.Parse(A_KeepAliveInterval);
            }
            catch
            {
            }


            // Example: 5 or 61 becomes 10, while 30 is kept.
            if (KeepAliveInterval < 10 || KeepAliveInterval > 60) KeepAliveInterval = 10;

            SaveServiceLog("SaveLog: " + SaveLog + " KeepAliveInterval: " + KeepAliveInterval, true);
            
            
        }

        /// <summary>
        /// Writes to the Windows event log "TormeZa" only when SaveLog is true. Errors go in as
        /// Error entries, audits as SuccessAudit and everything else as Warning. The event source
        /// is created on first use, which needs rights to register it.
        /// </summary>
        private static void SaveServiceLog(string EventString, bool ForceSave = false, bool IsError = false , bool IsAudit = false)
        {
            if (ForceSave == false && SaveLog == false)
                return;


            if (SaveLog == false)
                return;

             string eventLogName = "TormeZa";
             string source = "TormeZa";

            if (!EventLog.SourceExists(eventLogName))
            { 
                    EventLog.CreateEventSource(eventLogName, source);
            }

            if (IsError == false)
            {

                if (IsAudit == false)
                {

                    EventLog.WriteEntry(eventLogName, EventString, EventLogEntryType.Warning);
                }
                else
                {
                    EventLog.WriteEntry(eventLogName, EventString, EventLogEntryType.SuccessAudit);
                }
            }
            else
            {
                 EventLog.WriteEntry(eventLogName, EventString, EventLogEntryType.Error);
            }
            
        }



        #endregion
    }
}
