/*
 * Checks symmetric encryption round trips, the hex string form of generated keys, and the spread
 * of random numbers.
 */
using System.Text.RegularExpressions;

using RENMETO.Util.Security;
using Xunit;

namespace RENMETO.Util.Tests
{
    public class SymmetricTests
    {
        [Fact]
        public void DataComesBackWithGeneratedKey()
        {
            byte[] iv, key;
            KcSymmetricHelper.GenerateKey(out iv, out key);
            byte[] data = System.Text.Encoding.UTF8.GetBytes("settings that must stay private");

            byte[] encrypted = KcSymmetricHelper.Encrypt(iv, key, data);
            Assert.NotEqual(data, encrypted);
            Assert.Equal(data, KcSymmetricHelper.Decrypt(iv, key, encrypted));
        }

        [Fact]
        public void StringKeysAreHexOfKeyAndIvLengths()
        {
            string iv, key;
            KcSymmetricHelper.GenerateKey(out iv, out key);
            using (var algorithm = KcSymmetricHelper.CreateEncryptAlgorithm())
            {
                // Each hex digit holds 4 bits, so a 128-bit block would give a 32-char IV string.
                Assert.Equal(algorithm.BlockSize / 4, iv.Length);
                Assert.Equal(algorithm.KeySize / 4, key.Length);
            }
            // Only upper-case hex digits appear, with no separators.
            Assert.Matches(new Regex("^[0-9A-F]+$"), iv + key);
        }

        [Fact]
        public void RandomNumbersAreOddHalfTheTime()
        {
            // A product of two random bytes would be odd only a quarter of the time.
            int odd = 0;
            for (int i = 0; i < 1000; i++)
                odd += KcSymmetricHelper.GenerateRandomNumber() & 1;
            // Odd in half of 1000 draws is about 500, and 400 to 600 allows for chance; a quarter,
            // about 250, would fall outside.
            Assert.InRange(odd, 400, 600);
        }
    }
}
