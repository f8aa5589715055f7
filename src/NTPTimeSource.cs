using System;
using System.Net;
using System.Net.Sockets;

namespace myNTPTime
{
    class NTPTimeSource
    {
        string computer = "time.corp.example";
        public string Computer
        {
            get { return computer; }
            set { computer = value; }
        }
        public NTPTimeSource()
        {
        }

        /// <summary>
        /// Queries the configured time server and writes the local and UTC time
        /// to the console. Reports a short message if the server cannot be reached.
        /// </summary>
        public void ProcessRecord()
        {
            byte[] ntpData;
            byte stratum;
            DateTime currentTime;
            double precisionMS, rootDelay;
            int precision;
            string leapIndicator, mode, referenceID, referenceHostname, stratumDescription;

            try
            {
                // Any DNS, socket or timeout failure lands in the catch below, which prints the
                // message and skips all output of the time.
                ntpData = GetNTP(computer);
            }
            catch (Exception e)
            {
                Console.WriteLine("\nIt is just not working: {0}\n", e.Message.Trim());
                return;
            }

            stratum = Stratum(ntpData);
            precision = Precision(ntpData);
            precisionMS = PrecisionMS(precision);
            rootDelay = RootDelay(ntpData);
            leapIndicator = LeapIndicator(ntpData);
            mode = Mode(ntpData);
            referenceID = ReferenceID(ntpData);
            referenceHostname = ReferenceHostname(referenceID);
            stratumDescription = StratumDescription(stratum);

            Console.Write("Local: ");
            currentTime = CurrentTime(ntpData);
            Console.Write(currentTime.ToLocalTime());
            Console.Write("; UTC: ");
            Console.Write(currentTime);

            var result = new
            {
                Computer = computer,
                LocalTime = currentTime.ToLocalTime(),
                UtcTime = currentTime,
                LeapIndicator = leapIndicator,
                Mode = mode,
                Stratum = stratum,
                Precision = precision,
                PrecisionMS = precisionMS,
                ReferenceID = referenceID,
                ReferenceHostname = referenceHostname,
                RootDelay = rootDelay,
                StratumDescription = stratumDescription
            };
            Console.WriteLine("\n{0}\n", result);
        }

        /// <summary>
        /// The call to GetNTP actually hits the timer server and gets
        /// a byte array packet back. This byte array contains all of
        /// the time sync fields needed for the rest of this program. 
        /// </summary>
        /// <param name="ntpServer"></param>
        /// <returns></returns>
        private static byte[] GetNTP(string ntpServer)
        {
            //NTP message size - 16 bytes of the digest (RFC 2030)
            byte[] ntpData = new byte[48];

            //Setting the Leap Indicator, Version Number and Mode values
            ntpData[0] = 0x1B;  //LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode)

            // Only the first resolved address is queried. An unresolvable name throws here before
            // the socket exists, so the finally block below does not run for that case.
            IPEndPoint ipEndPoint = new IPEndPoint(Dns.GetHostEntry(ntpServer).AddressList[0], 123);
            //The UDP port number assigned to NTP is 123
            Socket socket = new Socket(ipEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // For UDP, Connect only fixes the default remote endpoint so that Send and Receive
                // can leave it out. No packet is exchanged at this point.
                socket.Connect(ipEndPoint);
                //Stops code hang if NTP is blocked
                socket.ReceiveTimeout = 3000;

                socket.Send(ntpData);
                // Receive writes the reply into the same 48-byte buffer that held the request, so
                // the returned array contains the server's fields. If no reply arrives within
                // ReceiveTimeout, a SocketException is thrown after the 3000 ms wait.
                socket.Receive(ntpData);
            }
            finally
            {
                // The socket is closed on success and on failure alike, and the exception still
                // reaches ProcessRecord.
                socket.Close();
            }

            return ntpData;
        }

        /// <summary>
        /// VersionNumber decodes the version number from bits 3 to 5 of the first
        /// byte in the NTP packet.
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        private static byte VersionNumber(byte[] ntpData)
        {
            return (byte)((ntpData[0] & 0x38) >> 3);
        }
        /// <summary>
        /// Mode determines whether the packet is intended for
        /// a client (send from a server to a client), server (send
        /// from a client to a server), or at least one more. 
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        private static string Mode(byte[] ntpData)
        {
            // The three-bit mask limits val to 0 to 7, so the default case is never reached.
            byte val = (byte)(ntpData[0] & 0x7);
            string result = string.Empty;
            switch (val)
            {
                case 0:
                    result = "Reserved";
                    break;
                case 1:
                    result = "Symmetric active";
                    break;
                case 2:
                    result = "Symmetric passive";
                    break;
                case 3:
                    result = "Client";
                    break;
                case 4:
                    result = "Server";
                    break;
                case 5:
                    result = "Broadcast";
                    break;
                case 6:
                    result = "Reserved for NTP control message";
                    break;
                case 7:
                    result = "Reserved for private use";
                    break;
                default:
                    result = "RFC 2030 doesn't account for this!";
                    break;
            }
            return result;
        }
        /// <summary>
        /// Precision is returned in clock log format, as a signed power of two
        /// in seconds. The value is usually negative, e.g. -6 means 2**-6 seconds.
        /// see https://www.meinbergglobal.com/english/faq/faq.44.htm
        /// For example, -18 = .000003, or microsecond resolution...
        ///              -20 = .000000953674316 or sub-microsecond resolution...
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        private static int Precision(byte[] ntpData)
        {
            // Byte 3 is a signed exponent. The cast through sbyte keeps negative values, so 0xEC
            // becomes -20 instead of 236.
            return (sbyte)ntpData[3];
        }

        /// <summary>
        /// This next method takes the precision exponent
        /// and translates it to milliseconds. 
        /// </summary>
        /// <param name="precision"></param>
        /// <returns></returns>
        private static double PrecisionMS(int precision)
        {
            // A precision of -10 gives 2^-10 * 1000, about 0.977 ms, and -20 gives about 0.000954
            // ms.
            return Math.Pow(2, precision) * 1000;
        }

        /// <summary>
        /// Converts the poll exponent to the polling interval.
        /// Return poll in seconds
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        private static UInt32 PollInterval(byte[] ntpData)
        {
            // Byte 2 is treated as an unsigned exponent here, so 6 gives 64 seconds. An exponent
            // of 32 or more does not fit in UInt32.
            return (UInt32)(Math.Pow(2, ntpData[2]));
        }

        /// <summary>
        /// The REFID appears differently based on stratum. The most
        /// relevant detail of the ReferenceID is the IP address (not DNS name!)
        /// of the time source used by the time servers to which your LAN is 
        /// synchronized.
        /// 
        /// Gradations:
        /// * 00=Not Specified,
        /// * 01=Primary Reference,
        /// * 02=Secondary Reference, and
        /// * 03 -16 = RESERVED; 
        /// * 17-255 =RESERVED for future use..
        /// 
        /// Then we have these exemplars:
        /// 
        /// A stratum 1 time server may have the hostname "GPS", 
        /// "GOES", "WWV", "WWVB", or another string of ASCII characters which 
        /// describe the type of reference clock used. 
        /// A stratum 2 time server uses the 32-bit IP address of its synchronisation 
        /// source. 
        /// For IPv4 address, the IP address is used directly. For IPv6 and future 
        /// address formats, the 32-bit MD5 hash of the IP address is used instead.
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        private static string ReferenceID(byte[] ntpData)
        {
            byte stratum = ntpData[1];
            string rID = string.Empty;
            // The bits masked out here are the version bits (3 to 5), the same value VersionNumber
            // returns.
            byte version = (byte)((ntpData[0] & 0x38) >> 3);

            // Byte 1 is the stratum. At stratum 1, bytes 12 to 15 are read as four ASCII
            // characters. At strata 2 to 15 they are written as a dotted IPv4 address when the
            // version bits equal 3.
            if (stratum == 0)
            {
                rID = "Stratum 0";
            }
            else if (stratum == 1)
            {
                rID += ((char)ntpData[12]);
                rID += ((char)ntpData[13]);
                rID += ((char)ntpData[14]);
                rID += ((char)ntpData[15]);
            }
            else if (stratum >= 2 && stratum <= 15)
            {
                switch (version)
                {
                    case 3:
                        rID += ntpData[12] + ".";
                        rID += ntpData[13] + ".";
                        rID += ntpData[14] + ".";
                        rID += ntpData[15];
                        break;

                    case 4:
                        // For version 4 the reference ID is left as an empty string.
                        break;

                    default:
                        rID += "unknown";
                        break;
                }
            }
            else  if (stratum <= 255)
            {
                rID = "Stratum 16-255";
            } 
            else 
            {
                    rID = "unknown. Stratum was \"" + stratum + "\"";
            }
            return rID;
        }

        private static string ReferenceHostname(string referenceIP)
        {
            string refHostName = string.Empty;

            // The matches are case-sensitive and exact. Any other string, including a dotted
            // address, goes through a DNS lookup, and a failed lookup returns the exception
            // message as the host name.
            switch (referenceIP)
            {
                case "GPS":
                    refHostName = "GPS";
                    break;

                case "GNSS":
                    refHostName = "GNSS";
                    break;

                case "LOCL":
                    refHostName = "Local Clock";
                    break;

                default:
                    try
                    {
                        refHostName = Dns.GetHostEntry(referenceIP).HostName;
                    }
                    catch (Exception e)
                    {
                        refHostName = e.Message.Trim();
                    }
                    break;
            }
            return refHostName;
        }

        /// <summary>
        /// This calculation computes the root delay from the ntp data, i.e. the total delay
        /// that has occurred all along the way, and is expressed in ms. 
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        private static double RootDelay(byte[] ntpData)
        {
            int temp = 0;
            // Bytes 4 to 7 are combined big-endian into a 16.16 fixed-point number of seconds. For
            // example, 0x00008000 gives 32768 / 65536 = 0.5 s, which is 500 ms. Because temp is an
            // int, a top byte of 0x80 or higher wraps to a negative value.
            temp = 256 * (256 * (256 * ntpData[4] + ntpData[5]) + ntpData[6]) + ntpData[7];
            return 1000 * (temp / 65536.0);
        }

        /// <summary>
        /// LeapIndicator - decodes the leap second warning from the top two bits.
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        private static string LeapIndicator(byte[] ntpData)
        {
            // The shift leaves only two bits, so val is always 0 to 3 and the final else is never
            // reached.
            byte val = (byte)(ntpData[0] >> 6);
            string result = string.Empty;
            if (val == 0)
            {
                result = "No warning";
            }
            else if (val == 1)
            {
                result = "Last minute has 61 seconds";
            }
            else if (val == 2)
            {
                result = "Last minute has 59 seconds";
            }
            else if (val == 3)
            {
                result = "Alarm condition (clock not synchronized)";
            }
            else
            {
                result = "RFC 2030 doesn't account for this!";
            }
            return result;
        }

        /// <summary>
        /// Stratum - the second byte of the packet.
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        private static byte Stratum(byte[] ntpData)
        {
            return ntpData[1];
        }

        /// <summary>
        /// Values up to 255 are all covered, so the last branch only runs for an int outside byte
        /// range.
        /// </summary>
        private static string StratumDescription(int stratumValue)
        {
            string description = string.Empty;

            if (stratumValue == 0)
            {
                description = "Unspecified or Unavailable";
            }
            else if (stratumValue == 1)
            {
                description = "Primary Reference (i.e. equipped with GPS receiver)";
            }
            else if (stratumValue <= 15)
            {
                // All values from 2 to 15 are treated as a secondary reference.
                description = "Second Reference (i.e. via ntp)";
            }
            else if (stratumValue <= 255)
            {
                description = "Reserved";
            }
            else
            {
                description = "The RFC doesn't account for this! Value was " + stratumValue;
            }
            return description;
        }

        /// <summary>
        /// Reads the transmit timestamp, counted from 1900 by NTP, and 
        /// returns it as a UTC DateTime. 
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        private static DateTime CurrentTime(byte[] ntpData)
        {
            // BitConverter reads in host order, so on a little-endian machine each big-endian half
            // comes out byte-reversed until SwapEndianness runs. The transmit timestamp spans
            // bytes 40 to 47, integer part first and fraction second.
            ulong intPart = BitConverter.ToUInt32(ntpData, 40);
            ulong fractPart = BitConverter.ToUInt32(ntpData, 44);

            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);

            // Integer seconds times 1000 plus the 32-bit fraction scaled to milliseconds. A
            // fraction of 0x80000000 adds 500 ms, and the multiply happens before the divide so
            // that whole milliseconds survive the integer division.
            var milliseconds = (intPart * 1000ul) + ((fractPart * 1000ul) / 0x100000000ul);

            //**UTC** time
            return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds);
        }

        /// <summary>
        /// LastSyncTime reads the reference timestamp, i.e. when the server
        /// last synchronized with its own time source, and returns it as a UTC DateTime.
        /// </summary>
        /// <param name="ntpData"></param>
        /// <returns></returns>
        private static DateTime LastSyncTime(byte[] ntpData)
        {
            // The reference timestamp sits at bytes 16 to 23 and is decoded exactly like the
            // transmit timestamp in CurrentTime.
            ulong intPart = BitConverter.ToUInt32(ntpData, 16);
            ulong fractPart = BitConverter.ToUInt32(ntpData, 20);

            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);

            var milliseconds = (intPart * 1000ul) + ((fractPart * 1000ul) / 0x100000000ul);

            //**UTC** time
            return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds);
        }

        /// <summary>
        /// NTP stores timestamps as unsigned 32-bit fixed-point numbers, in seconds since 1/1/1900,
        /// in network (big endian) byte order. The integer part is in the first 32 bits and the
        /// fraction part is in the last 32 bits. This swaps the byte order of a 32-bit value.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private static uint SwapEndianness(ulong x)
        {
            // Each mask keeps one byte and shifts it to the mirrored position, so 0x11223344
            // becomes 0x44332211. Only the low 32 bits of x are used.
            return (uint)(((x & 0x000000ff) << 24) +
                           ((x & 0x0000ff00) << 8) +
                           ((x & 0x00ff0000) >> 8) +
                           ((x & 0xff000000) >> 24));
        }
    }

    class NetworkNTPServer
    {
        static void Main(string[] args)
        {
            NTPTimeSource c = new NTPTimeSource();
            if (args.Length > 0)
            {
                c.Computer = args[0];
            }
            Console.Write(c.Computer + "--> ");
            c.ProcessRecord();
        }
    }
}
