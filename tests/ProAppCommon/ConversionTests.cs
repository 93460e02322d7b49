/*
 * Checks the number parsing and formatting of Helper_Uni and the hex and AES helpers of
 * Helper_Encryption. Each test gets its own Global and Messages, and nothing here touches static
 * state, so this class needs no shared collection.
 */
using System.Threading.Tasks;
using quaneLin.ProApp_Common;
using Xunit;

namespace quaneLin.Tests.ProAppCommon
{
    public class ConversionTests
    {
        readonly Global global = new Global();
        Messages NewMessages() => new Messages(global);

        [Fact]
        public async Task NumbersAreCheckedAndConvertedInvariantly()
        {
            var uni = new Helper_Uni(global, NewMessages());
            // With both separators, dots group the thousands and the comma marks the decimals
            // after trimming: " 1.234.567,89 " gives 1234567.89; with only a comma, "1,234" gives
            // 1.234.
            Assert.Equal(1234567.89, await uni.StringToDoubleInvariantAsync(" 1.234.567,89 "));
            Assert.Equal(1.234, await uni.StringToDoubleInvariantAsync("1,234"));
            // Text that does not parse gives 0 rather than an exception.
            Assert.Equal(0, await uni.StringToDoubleInvariantAsync("abc"));
            Assert.True(await uni.IsStringNullOrEmptyOrDoubleInvariantAsync("1.234,5"));
            // A string of spaces counts as empty and passes, while "-1" passes the signed check
            // and fails the unsigned one.
            Assert.True(await uni.IsStringNullOrEmptyOrInt64Async("  "));
            Assert.True(await uni.IsStringNullOrEmptyOrInt64Async("-1"));
            Assert.False(await uni.IsStringNullOrEmptyOrUInt64Async("-1"));
            Assert.False(await uni.IsStringNullOrEmptyOrInt64Async(null));
            Assert.Equal(-42, await uni.StringToInt64Async(" -42 "));
            Assert.Equal(0UL, await uni.StringToUInt64Async("x"));
            Assert.Equal("2.5", await uni.DoubleToStringInvariantAsync((object)"2.5"));
            // A string input is given back in invariant form, and DBNull becomes an empty string.
            Assert.Equal("", await uni.DoubleToStringInvariantAsync((object)System.DBNull.Value));
        }

        [Fact]
        public async Task HexAndAesRoundTrip()
        {
            var encryption = new Helper_Encryption(NewMessages());
            // 'A' is 41 00 00 00 in UTF-32; U+0110 and U+1001 bring the bytes 1, 16 and 0x10
            string text = "{\r\nA\u0110\u1001 Grüße}";
            string hex = await encryption.StringToHexAsync(text);
            Assert.StartsWith("7B0000000D0000000A00000041000000100100000110", hex);
            // Each character here is a single UTF-16 unit, so four UTF-32 bytes make eight hex
            // digits per character.
            Assert.Equal(text.Length * 8, hex.Length);
            Assert.Equal(text, await encryption.HexToStringAsync(hex));
            // A hex string of odd length cannot form whole bytes and decodes to an empty string.
            Assert.Equal("", await encryption.HexToStringAsync("410"));

            string key = "0123456789abcdef", iv = "fedcba9876543210";
            byte[] secret = await encryption.EncryptStringAsync(text, key, iv);
            Assert.Equal(text, await encryption.DecryptStringAsync(secret, key, iv));
            // A wrong key of the same length makes decryption give an empty string, while a key
            // that is too short makes encryption give null.
            Assert.Equal("", await encryption.DecryptStringAsync(secret, "0123456789abcdeX", iv));
            Assert.Null(await encryption.EncryptStringAsync(text, "short", iv));
        }
    }
}
