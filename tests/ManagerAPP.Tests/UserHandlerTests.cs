/*
 * Checks that assigning a user's sid yields a token hashed from login and sid, and that clearing
 * sid also clears the token and the contract start date.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ManagerAPP.Tests
{
    public class UserHandlerTests
    {
        static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

        [Fact]
        public void TokenIsHmacSha256OfLoginAndSidKeyedWithTheMd5OfTheKey()
        {
            var user = new UserHandler { login = "url/anna" };
            user.sid = "5f1c9a";

            // The HMAC key is the UTF-8 bytes of the lowercase hex MD5 text, not the raw 16-byte
            // digest.
            var key = Encoding.UTF8.GetBytes(Hex(MD5.HashData(Encoding.UTF8.GetBytes("YOUR_HMAC_KEY"))));
            // The hashed message is the login, a plus sign, then the sid.
            Assert.Equal(Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("url/anna+5f1c9a"))), user.token);
        }

        [Fact]
        public void LosingTheSidDropsTokenAndContractStart()
        {
            var user = new UserHandler { login = "anna" };
            user.sid = "5f1c9a";
            user.ContractStartDate = "2026-12-01";

            user.sid = null;

            Assert.Null(user.token);
            Assert.Null(user.ContractStartDate);
        }
    }
}
