using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HomeSeerShared.Util;
using Newtonsoft.Json;

namespace TuyaSmart.Device
{
    /// <summary>
    ///     Provide support for network registration of new Wifi devices.
    /// </summary>
    public class TuyaWifiRegistration : TuyaDevice
    {
        /// <summary>
        /// Raised when the registration  debug information is available.
        /// </summary>
        public event EventHandler<string> RegistrationLogLine;

        /// <summary>
        /// Shared all-zero payload; SmartLink packets carry meaning only in their length, so each
        /// send takes a prefix of this buffer. Encoded lengths reach at most 0x1FF (511), well
        /// within 1024.
        /// </summary>
        private static readonly byte[] ZERO_BUFFER = new byte[1024];

        /// <summary>Constructor to allow the creation of a registration object.</summary>
        public TuyaWifiRegistration() : base(null, string.Empty)
        {
        }

        /// <summary>
        /// Attempts to register a Wifi device using UDP registration style
        /// </summary>
        /// <param name="region">Region to register the device to</param>
        /// <param name="token">Registration Token for the device</param>
        /// <param name="secret">Registration Secret for the device</param>
        /// <param name="wifiName">Wifi SSID to connect the device to</param>
        /// <param name="wifiPassword">Wifi Password for the SSID</param>
        /// <param name="cancellationToken">CancellationToken for cancelling </param>
        /// <returns>true if the detection started, false if not</returns>
        public async Task<bool> RegisterWifi(string region, string token, string secret, string wifiName,
            string wifiPassword, CancellationToken cancellationToken)
        {
            // Region must be 2 characters, token 8 and secret 4, because the three are joined into
            // one 14-character token string.
            if (String.IsNullOrWhiteSpace(region) || region.Length != 2)
                throw new ArgumentException("Invalid region");
            if (String.IsNullOrWhiteSpace(token) || token.Length != 8)
                throw new ArgumentException("Invalid token");
            if (String.IsNullOrWhiteSpace(secret) || secret.Length != 4)
                throw new ArgumentException("Invalid secret");
            if (String.IsNullOrWhiteSpace(wifiName) || wifiName.Length > 32)
                throw new ArgumentException("Invalid wifiName");
            if (String.IsNullOrWhiteSpace(wifiPassword) || wifiPassword.Length > 64)
                throw new ArgumentException("Invalid wifiPassword");
            // The three parts are concatenated with no separator, so the receiver can split them
            // only by their fixed lengths.
            var jsonData = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                {"token", region + token + secret}, //Region, Token, Secret
                {"passwd", wifiPassword}, //WiFi Password
                {"ssid", wifiName}, //WiFi Name
            });
            var unencrypted = TuyaNetwork.CreateUnencryptedPayload(jsonData);
            var truncated = TuyaNetwork.ConstructBuffer(unencrypted, TuyaDeviceCommand.UdpRegisterWifi);
            // Any send failure is reported as false rather than thrown; argument errors above
            // still throw.
            try
            {
                await SendUdp(truncated, false, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the same datagram by broadcast from every usable local interface. With
        /// expectResponse set it never returns data, and it throws once no exception has been
        /// recorded.
        /// </summary>
        private async Task<byte[]> SendUdp(byte[] data, bool expectResponse, CancellationToken cancellationToken)
        {
            const int MAX_TRIES = 2;
            var tries = MAX_TRIES;
            Exception lastException = null;
            // The loop runs at most MAX_TRIES times, but the break after a full interface pass
            // ends it after the first pass where creating the clients succeeded.
            while (!cancellationToken.IsCancellationRequested && (tries-- > 0))
            {
                try
                {
                    using (var udpClients = GetUdpClients())
                    {
                        foreach (var udpClient in udpClients)
                        {
                            if (cancellationToken.IsCancellationRequested)
                                break;
                            try
                            {
                                var endpoint = new IPEndPoint(IPAddress.Broadcast, UdpWifiConfigurationPort);
                                await udpClient.SendAsync(data, data.Length, endpoint).ConfigureAwait(false);
                            }
                            catch (Exception ioe) when (ioe is IOException || ioe is SocketException)
                            {
                                // A failure on one interface is recorded and the next interface is
                                // still tried; only the last such failure is rethrown after the
                                // loop.
                                lastException = ioe;
                            }
                        }
                        break;
                    }
                }
                catch (IOException ioe)
                {
                    lastException = ioe;
                }
                // Reached only after the interface pass threw, so the second try starts one second
                // later. This delay ignores the cancellation token.
                await Task.Delay(1000).ConfigureAwait(false);
            }
            if (lastException != null)
                throw lastException;
            if (expectResponse)
                throw new IOException("No data received");
            return null;
        }

        /// <summary>
        /// Attempts to register a Wifi device using SmartLink registration style
        /// </summary>
        /// <param name="region">Region to register the device to</param>
        /// <param name="token">Registration Token for the device</param>
        /// <param name="secret">Registration Secret for the device</param>
        /// <param name="wifiName">Wifi SSID to connect the device to</param>
        /// <param name="wifiPassword">Wifi Password for the SSID</param>
        /// <param name="cancellationToken">CancellationToken for cancelling </param>
        /// <returns>the number of broadcast passes made, 0 if cancelled or failed</returns>
        public async Task<int>RegisterSmartLink(string region, string token, string secret, string wifiName,
            string wifiPassword, CancellationToken cancellationToken)
        {
            if (String.IsNullOrWhiteSpace(region) || region.Length != 2)
                throw new ArgumentException("Invalid region");
            if (String.IsNullOrWhiteSpace(token) || token.Length != 8)
                throw new ArgumentException("Invalid token");
            if (String.IsNullOrWhiteSpace(secret) || secret.Length != 4)
                throw new ArgumentException("Invalid secret");
            if (String.IsNullOrWhiteSpace(wifiName) || wifiName.Length > 32)
                throw new ArgumentException("Invalid wifiName");
            if (String.IsNullOrWhiteSpace(wifiPassword) || wifiPassword.Length > 64)
                throw new ArgumentException("Invalid wifiPassword");
            // Each int in this array is a UDP payload length; the device reads the data from
            // packet sizes, not packet contents.
            int[] smartLinkEncodedBytes = SmartLinkEncode(region, token, secret, wifiName, wifiPassword);

            const int timeoutSeconds = 90;
            try
            {
                using (var udpClients = GetUdpClients())
                {
                    var totalAttempts = 0;
                    var startTime = DateTime.UtcNow;
                    // Keeps repeating the whole interface sweep until 90 seconds pass or
                    // cancellation, so totalAttempts grows across sweeps.
                    while (!cancellationToken.IsCancellationRequested &&
                           Math.Abs((DateTime.UtcNow - startTime).TotalSeconds) < timeoutSeconds)
                    foreach (var udpClient in udpClients)
                    {
                        try
                        {
                            if (cancellationToken.IsCancellationRequested)
                                break;
                            var attemptCount = 0;
                            var delayMs = 10;
                            // SmartLink always uses port 30011, unlike the port used by the
                            // single-packet UDP method.
                            var target = new IPEndPoint(IPAddress.Broadcast, 30011);
                            if(!cancellationToken.IsCancellationRequested)
                                RegistrationLogLine?.Invoke(this, "Broadcasting SmartLink initializtion packets");
                            await SendSmartLinkStart(udpClient, target, cancellationToken).ConfigureAwait(false);
                            if (cancellationToken.IsCancellationRequested)
                                break;
                            if(!cancellationToken.IsCancellationRequested)
                                RegistrationLogLine?.Invoke(this, "Broadcasting SmartLink wifi information");
                            // 30 passes per interface. The inter-packet delay starts at 4 ms
                            // because 10 is reset on the first pass, then grows by 3 ms each pass:
                            // 4, 7, ..., 28. At 31 it wraps back to 4.
                            for (var pass = 0; pass < 30 && !cancellationToken.IsCancellationRequested; pass++)
                            {
                                if (delayMs < 4 || delayMs > 30)
                                    delayMs = 4;
                                for (var encodedByteIndex = 0;
                                    encodedByteIndex < smartLinkEncodedBytes.Length &&
                                    !cancellationToken.IsCancellationRequested;
                                    encodedByteIndex++)
                                {
                                    // Sends ZERO_BUFFER truncated to the encoded length; the
                                    // content is always zeros.
                                    await udpClient.SendAsync(ZERO_BUFFER, smartLinkEncodedBytes[encodedByteIndex],
                                        target).ConfigureAwait(false);
                                    await Task.Delay(delayMs).ConfigureAwait(false);
                                    if (cancellationToken.IsCancellationRequested)
                                        break;
                                }

                                attemptCount++;
 
                                if (!cancellationToken.IsCancellationRequested)
                                    await Task.Delay(200).ConfigureAwait(false);
                                delayMs += 3;
                            }
                            if (!cancellationToken.IsCancellationRequested)
                                await Task.Delay(2000).ConfigureAwait(false);
                            totalAttempts += attemptCount;
                        }
                        catch (Exception ioe) when (ioe is IOException || ioe is SocketException)
                        {
                            RegistrationLogLine?.Invoke(this, "RegisterSmartLink IOException: " + ioe );
                        }
                    }

                    // A cancelled run reports 0 even when passes were made.
                    return cancellationToken.IsCancellationRequested ? 0 : totalAttempts;
                }
            }
            catch (TaskCanceledException)
            {
                //just exit
                return 0;
            }
            catch (Exception e)
            {
                RegistrationLogLine?.Invoke(this, "RegisterSmartLink exception: " + e);
                return 0;
            }
        }

        /// <summary>
        /// 144 rounds of the 1, 3, 6, 10 length sequence. Each round waits 33–40 ms (attempt % 8 +
        /// 33), about 5 seconds in total. This delay honours cancellation and throws
        /// TaskCanceledException, which the caller turns into 0.
        /// </summary>
        private static async Task SendSmartLinkStart(UdpClient udpClient, IPEndPoint target,CancellationToken cancellationToken)
        {
            for (var attempt = 0; attempt < 144 && !cancellationToken.IsCancellationRequested; attempt++)
            {
                //SmartLink Init Magic Numbers
                await udpClient.SendAsync(ZERO_BUFFER, 1, target).ConfigureAwait(false);
                await udpClient.SendAsync(ZERO_BUFFER, 3, target).ConfigureAwait(false);
                await udpClient.SendAsync(ZERO_BUFFER, 6, target).ConfigureAwait(false);
                await udpClient.SendAsync(ZERO_BUFFER, 10, target).ConfigureAwait(false);
                await Task.Delay(attempt % 8 + 33, cancellationToken).ConfigureAwait(false);
            }
          }

        /// <summary>
        /// Calculate the Tuya CRC
        /// </summary>
        /// <param name="p"> Bytes to calculate the CRC of</param>
        /// <param name="len">Length to calculate CRC over</param>
        /// <returns>the crc</returns>
        public static byte CalculateTuyaCrc8(byte[] p, int len)
        {
            // CRC-8 starting at 0, fed one byte at a time through calcrc_1byte. Only the first len
            // bytes of p are used, so len must not exceed p.Length.
            byte crc = 0;
            for (var x = 0; x < len; x++)
            {
                crc = (byte) calcrc_1byte(crc ^ p[x]);
            }

            return crc;
        }

        /// <summary>
        /// Processes the 8 bits of one byte, least significant bit first, using the reflected
        /// polynomial step (xor 0x18, shift, set 0x80). Only the low 8 bits of abyte are used.
        /// </summary>
        private static int calcrc_1byte(int abyte)
        {
            int i;
            var crc_1byte = 0;

            for (i = 0; i < 8; i++)
            {
                if (((crc_1byte ^ abyte) & 0x01) > 0)
                {
                    crc_1byte ^= 0x18;
                    crc_1byte >>= 1;
                    crc_1byte |= 0x80;
                }
                else
                {
                    crc_1byte >>= 1;
                }

                abyte >>= 1;
            }

            return crc_1byte;
        }

        /// <summary>
        /// Converts the name, password etc. required by the SmartLink device into a set of UDP packet sizes
        /// </summary>
        /// <param name="region">Region to register the device to</param>
        /// <param name="token">Registration Token for the device</param>
        /// <param name="secret">Registration Secret for the device</param>
        /// <param name="wifiName">Wifi SSID to connect the device to</param>
        /// <param name="wifiPassword">Wifi Password for the SSID</param>
        /// <returns></returns>
        public static int[] SmartLinkEncode(string region,string token, string secret, string wifiName, string wifiPassword)
        {

            //To be sent, we need a W-M-P that encodes the SSID and password with CRC, regional token and secret with CRC,
            //sequence number as UDP payloads
            var bPasswd = Encoding.UTF8.GetBytes(wifiPassword);
            // Token is region + token + secret, the same 14-character string used by the
            // single-packet method.
            var bToken = Encoding.UTF8.GetBytes(region + token + secret);
            var bName = Encoding.UTF8.GetBytes(wifiName);
            // Layout: password length, password, token length, token, SSID. The SSID carries no
            // length byte; its length is implied by the total.
            var gflistLen = 1 + bPasswd.Length + 1 + bToken.Length + bName.Length;
            var gflist = new byte[gflistLen];
            var gflistCounter = 0;

            // Length bytes are cast to byte. The validated limits (64 characters) can exceed 255
            // bytes only with multibyte UTF-8 input, which would wrap.
            gflist[gflistCounter++] = (byte)bPasswd.Length;
            Buffer.BlockCopy(bPasswd,0,gflist,gflistCounter,bPasswd.Length);
            gflistCounter += bPasswd.Length;
         
            gflist[gflistCounter++] = (byte)bToken.Length;
            Buffer.BlockCopy(bToken, 0, gflist, gflistCounter, bToken.Length);
            gflistCounter += bToken.Length;
            Buffer.BlockCopy(bName, 0, gflist, gflistCounter, bName.Length);
            gflistCounter += bName.Length;

            //Some sanity check. Confirm lengths tally.
            if (gflistCounter != gflist.Length)
                return null;

            // Padded up to a multiple of 4, so each block holds exactly 4 data bytes; for example,
            // 30 bytes become 32.
            var paddedLength = (int)Rounder(gflist.Length, 4); //4 bytes

            //Array to store the "packet sizes" required for the protocol
            var mcLen = 4 + paddedLength + (paddedLength / 4 * 2);

            var mcCnt = 0;
            var mc = new int[mcLen]; 

            // Total payload length: the three fields plus the two length bytes, equal to
            // gflist.Length, taken modulo 256.
            var magic2 = (bPasswd.Length + bToken.Length + bName.Length + 2) % 256;
            var magicCrc = CalculateTuyaCrc8(new[] { (byte)(magic2) }, 1);

            // Header: 4 packets, each a length nibble tagged with its position in bits 4–6
            // (0x10–0x40). For example, magic2 = 30 gives 0x11, then 0x2E.
            mc[mcCnt++] = (magic2 / 16) | 0x1 << 4;
            mc[mcCnt++] = (magic2 % 16) | 0x2 << 4;
            mc[mcCnt++] = (magicCrc / 16) | 0x3 << 4;
            mc[mcCnt++] = (magicCrc % 16) | 0x4 << 4;

            var seq = 0;
            // Each 4-byte block becomes 6 lengths: CRC, sequence number, then 4 data bytes. This
            // matches mcLen = 4 + padded + padded/4*2.
            for (var n = 0; n < paddedLength; n += 4)
            {
                var abBytes = new byte[5];
                abBytes[0] = (byte)(seq++);
                abBytes[1] = n < gflist.Length ? gflist[n] : (byte) 0;
                abBytes[2] = n + 1 < gflist.Length ? gflist[n + 1] : (byte) 0;
                abBytes[3] = n + 2 < gflist.Length ? gflist[n + 2] : (byte) 0;
                abBytes[4] = n + 3 < gflist.Length ? gflist[n + 3] : (byte)0;

                
                // The CRC covers the sequence number and the 4 data bytes together, so a reordered
                // block fails its check.
                var bBytesCrc = CalculateTuyaCrc8(abBytes, 5);

                
                //CRC of the block, lower 7 bits
                mc[mcCnt++] = bBytesCrc % 128 | 0x80;
                //Sequence number is lower 7 bits to form UDP packet length sequences
                mc[mcCnt++] = abBytes[0] % 128 + 0x80;
                //Full 8 bits are used for the payload allowing the numeric range up to 255.
                mc[mcCnt++] = abBytes[1] % 256 | 0x100;
                // 0x100 flags data bytes (256–511), keeping them apart from CRC and sequence
                // packets (128–255) and header packets (below 128).
                mc[mcCnt++] = abBytes[2] % 256 | 0x100;
                mc[mcCnt++] = abBytes[3] % 256 | 0x100;
                mc[mcCnt++] = abBytes[4] % 256 | 0x100;
            }

            return mc;
        }

        

        /// <summary>
        /// Rounds x up to the next multiple of g, for example 30 to 32 and 32 to 32.
        /// </summary>
        private static double Rounder(double x, double g=4)
        {
            return Math.Ceiling(x / g) * g;
        }

        /// <summary>
        /// Opens one broadcast client per IPv4 address on each non-loopback, up, multicast-capable
        /// interface. The caller owns the list and disposes it. The result may be empty, in which
        /// case nothing is sent.
        /// </summary>
        private DisposableList<UdpClient> GetUdpClients()
        {
            // find the interfaces this dude is using
            var udpClients = new DisposableList<UdpClient>();

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (!networkInterface.SupportsMulticast)
                    continue;
                if (networkInterface.GetIPProperties().GetIPv4Properties() == null)
                    continue;
                var interfaceIndex = networkInterface.GetIPProperties().GetIPv4Properties().Index;
                // skip over the loopback interface
                if (NetworkInterface.LoopbackInterfaceIndex == interfaceIndex)
                    continue;
                foreach (var unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                      
                    try
                    {
                        
                        // Binding to each local address makes the broadcast leave through that
                        // interface.
                        var ipEndPoint = new IPEndPoint(unicast.Address, UdpSmartLinkConfigurationPort);
                        var udpClient = new UdpClient(ipEndPoint);
                        udpClient.EnableBroadcast = true;
                        udpClient.Client.SendTimeout = 2000;
                        udpClient.Client.ReceiveTimeout = 2000;
                        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                        udpClient.Ttl = 16;
                        udpClients.Add(udpClient);

                        RegistrationLogLine?.Invoke(this,"Found interface for broadcast: " + unicast.Address);

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("GetUdpClients exception:" + e);
                        // An address that cannot be bound, for example because the port is already
                        // in use, is skipped so the other interfaces still work.
                        continue; //Something weird - multicast is not supported??
                    }
                   
                }
            }

            return udpClients;
        }
    }
}
