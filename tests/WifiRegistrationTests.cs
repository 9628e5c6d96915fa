/*
 * Unit tests for TuyaWifiRegistration that check its CRC-8 and the exact SmartLinkEncode output.
 * They also check that both registration methods throw ArgumentException when the region, token or
 * secret has the wrong length.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TuyaSmart.Device;
using Xunit;

namespace TuyaSmart.Tests
{
    public class WifiRegistrationTests
    {
        [Fact]
        public void Crc8_gives_the_check_value()
        {
            Assert.Equal(0xA1, TuyaWifiRegistration.CalculateTuyaCrc8(Encoding.ASCII.GetBytes("123456789"), 9));
        }

        [Fact]
        public void SmartLinkEncode_lays_out_header_and_blocks()
        {
            // password "p", token "AZ" + "abcdefgh" + "1234", ssid "w": 18 bytes, padded to 20, five blocks.
            var lengths = TuyaWifiRegistration.SmartLinkEncode("AZ", "abcdefgh", "1234", "w", "p");
            // Four header values, 20 data values, and two header values for each of the five
            // four-byte blocks: 4 + 20 + 10 = 34.
            Assert.Equal(4 + 20 + 10, lengths.Length);
            var headerCrc = TuyaWifiRegistration.CalculateTuyaCrc8(new byte[] { 18 }, 1);
            // The CRC of the data length 18 is split into a high nibble tagged 0x30 and a low
            // nibble tagged 0x40.
            Assert.Equal(new[] { 0x11, 0x22, 0x30 | headerCrc >> 4, 0x40 | headerCrc & 0xF }, lengths.Take(4));

            // The block CRC covers block index 0 and its data bytes: password length 1, 'p', token
            // length 14 (2 + 8 + 4), 'A'.
            var blockCrc = TuyaWifiRegistration.CalculateTuyaCrc8(new byte[] { 0, 1, (byte)'p', 14, (byte)'A' }, 5);
            // The block header is CRC % 128 with 0x80 set, then 0x80 with the index added; each
            // data byte has 0x100 set.
            Assert.Equal(new[] { blockCrc % 128 | 0x80, 0x80, 0x101, 0x100 | 'p', 0x10E, 0x100 | 'A' }, lengths.Skip(4).Take(6));
            // Index 29 is the last block's second header value, 0x80 | 4; its data is '4', 'w' and
            // two zero padding bytes.
            Assert.Equal(new[] { 0x84, 0x100 | '4', 0x100 | 'w', 0x100, 0x100 }, lengths.Skip(29));
        }

        /// <summary>
        /// Each row makes one value the wrong length: a five-character token, a five-character
        /// secret, or a one-character region.
        /// </summary>
        [Theory]
        [InlineData("AZ", "short", "1234")]
        [InlineData("AZ", "abcdefgh", "12345")]
        [InlineData("A", "abcdefgh", "1234")]
        public async Task Registration_refuses_a_token_of_the_wrong_length(string region, string token, string secret)
        {
            var registration = new TuyaWifiRegistration();
            await Assert.ThrowsAsync<ArgumentException>(() => registration.RegisterWifi(region, token, secret, "ssid", "password", CancellationToken.None));
            await Assert.ThrowsAsync<ArgumentException>(() => registration.RegisterSmartLink(region, token, secret, "ssid", "password", CancellationToken.None));
        }
    }
}
