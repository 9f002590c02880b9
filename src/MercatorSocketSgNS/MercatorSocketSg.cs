/*
 * Connects as a TCP client to the shuttle, collects the characters it sends into a barcode, looks
 * the barcode up through a stored procedure and sends back the text returned. launch opens the
 * connection and calls WaitForData, which starts a one-byte asynchronous receive. OnDataReceived
 * handles each completion and calls WaitForData again, chaining receives until the peer closes or
 * an error is logged. barCodeBuffer carries the partial barcode across callbacks, and readDb and
 * Log use settings the service fills in before launch.
 */
using MercatorApi;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MercatorSocketSgNS
{
    class SocketPacket
    {
        internal System.Net.Sockets.Socket thisSocket;
        /// <summary>
        /// With a one-byte buffer each receive completes with at most one byte, so a barcode is
        /// built across many callbacks.
        /// </summary>
        internal byte[] dataBuffer = new byte[1];
    }
    public class MercatorSocket
    {
        /// <summary>
        /// The service sets these from its ini file before launch is called.
        /// </summary>
        internal string logFile, gsIp, storedProc;
        internal string rep_data, datab;
        internal int gsPort = 0;
        internal string lastErrorDb = "";
        internal bool isService = true;
        private Socket m_clientSocket;
        private EndPoint remoteIpEndPoint = null;
        private AsyncCallback m_pfnCallBack;
        /// <summary>
        /// Holds the characters received since the last carriage return and is emptied after each
        /// reply.
        /// </summary>
        private string barCodeBuffer = "";
        public void Log(string chaine)
        {
            // The third argument to Api.StrToFile is false only for the start message and true for
            // every other line.
            if (isService)
                Api.StrToFile(chaine + "\r\n", logFile, !chaine.Contains("Starting service on"));
            else
                Console.WriteLine(chaine);
        }
        public DataSet readDb(string searchKey)
        {
            // Database and procedure names are placed in the command text, and the barcode goes in
            // as the VarChar parameter @searchkey. A null result keeps Api.LastError in
            // lastErrorDb for the caller to log.
            DataSet ds = Api.Zselect(rep_data, string.Format("exec {0}.dbo.{1} @searchkey", datab, storedProc), new MercatorSqlParam("@searchkey", searchKey, System.Data.SqlDbType.VarChar));
            if (ds == null)
                lastErrorDb = Api.LastError;
            return ds;
        }
        private void WaitForData()
        {
            try
            {
                // The callback delegate is created once and reused for every later receive.
                if (m_pfnCallBack == null)
                {
                    m_pfnCallBack = new AsyncCallback(OnDataReceived);
                }
                SocketPacket theSocPkt = new SocketPacket();
                theSocPkt.thisSocket = m_clientSocket;
                m_clientSocket.BeginReceive(theSocPkt.dataBuffer,
                    0, theSocPkt.dataBuffer.Length,
                    SocketFlags.None,
                    m_pfnCallBack,
                    theSocPkt);
            }
            catch (SocketException se)
            {
                Log(se.Message);
            }
        }
        public static byte[] ToByteArray(string s)
        {
            // The text <ESC> and the euro sign are replaced first. Any remaining char above 255
            // makes Convert.ToByte throw and becomes byte 95, so the output length always equals
            // the char count.
            s = s.Replace("<ESC>", Api.Chr(27)).Replace("€", Api.Chr(128));
            char[] chars = s.ToCharArray();
            byte[] b = new byte[chars.Length];
            int i = 0;
            while (i < chars.Length)
            {
                try
                {
                    b[i] = Convert.ToByte(chars[i]);
                }
                catch
                {
                    b[i] = 95;
                }
                i++;
            }
            return b;
        }
        private void OnDataReceived(IAsyncResult asyn)
        {
            try
            {
                SocketPacket theSocPkt = (SocketPacket)asyn.AsyncState;


                bool majIp = false;
                // Logs the peer endpoint on the first data and again whenever it differs from the
                // one last seen.
                if (remoteIpEndPoint == null)
                    majIp = true;
                else if (theSocPkt.thisSocket.RemoteEndPoint.ToString() != remoteIpEndPoint.ToString())
                    majIp = true;
                if (majIp)
                {
                    remoteIpEndPoint = theSocPkt.thisSocket.RemoteEndPoint;
                    Log("Accepting connection from " + remoteIpEndPoint.ToString());
                }
                int iRx = theSocPkt.thisSocket.EndReceive(asyn);
                // Zero bytes: the shuttle has closed the connection, so the socket is closed and
                // no new receive is started.
                if (iRx == 0)
                {
                    Log("Connection closed by the shuttle");
                    theSocPkt.thisSocket.Close();
                    return;
                }
                // The extra slot and any unused slots stay 0 and are skipped by case 0 below.
                char[] chars = new char[iRx + 1];
                System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
                d.GetChars(theSocPkt.dataBuffer, 0, iRx, chars, 0);
                foreach (char c in chars)
                {
                    switch ((int)c)
                    {
                        case 0: break;
                        // A carriage return ends a barcode. A buffer of three or more chars loses
                        // "FF" if it starts with it, otherwise its first char, so FF12345 and
                        // A12345 both become 12345. The first column of the first row is the
                        // reply.
                        case 13:
                            string chaineEtq = "";
                            if (barCodeBuffer.Length > 2)
                            {
                                if (barCodeBuffer.Substring(0, 2) == "FF") barCodeBuffer = barCodeBuffer.Substring(2, barCodeBuffer.Length - 2);
                                else barCodeBuffer = barCodeBuffer.Substring(1, barCodeBuffer.Length - 1);
                                Log("Barcode received : " + barCodeBuffer);
                                DataSet ds = readDb(barCodeBuffer);
                                if (ds != null)
                                {
                                    if (ds.Tables[0].Rows.Count > 0)
                                        chaineEtq = ds.Tables[0].Rows[0][0].ToString();
                                    else
                                        Log("No record in dataset.");
                                }
                                else
                                    Log(lastErrorDb);
                            }
                            // If the buffer was too short or the lookup failed or found no rows,
                            // this fixed error reply is sent, so every carriage return gets an
                            // answer.
                            if (chaineEtq == "") chaineEtq = Api.Chr(27) + "$" + Api.Chr(27) + "B1" + Api.Chr(27) + ".4" + "Error !" + Api.Chr(3);
                            Byte[] bt = ToByteArray(chaineEtq);
                            if (m_clientSocket != null)
                            {
                                // The send is synchronous on the same socket, and the next receive
                                // starts only after all decoded chars are handled.
                                m_clientSocket.Send(bt);
                            }
                            barCodeBuffer = "";
                            break;
                        default:
                            barCodeBuffer += c;
                            break;
                    }
                }
                // Re-arming here keeps the receive chain going; only the zero-byte return and the
                // exception handlers end it.
                WaitForData();
            }
            catch (ObjectDisposedException)
            {
                Log("OnDataReceived: Socket has been closed");
            }
            catch (SocketException se)
            {
                Log(se.Message);
            }
        }

        public void launch()
        {
            try
            {
                // IPv4 TCP only, and gsIp must be a literal address because IPAddress.Parse does
                // no name lookup.
                m_clientSocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPAddress ip = System.Net.IPAddress.Parse(gsIp);
                IPEndPoint ipEnd = new System.Net.IPEndPoint(ip, gsPort);
                // Connect blocks until the shuttle accepts the connection or a SocketException is
                // thrown.
                m_clientSocket.Connect(ipEnd);
                if (m_clientSocket.Connected)
                {
                    Log("Connected !");
                    WaitForData();
                }
            }
            catch (SocketException se)
            {
                Log("Connection failed, is the shuttle running ?" + se.Message);
                m_clientSocket.Close();
            }

        }


    }
}
