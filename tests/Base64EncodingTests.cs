/*
 * Checks that Base64Encoding round-trips plain and non-ASCII text, and that it rejects malformed
 * input by throwing exactly System.Exception.
 */
using System;
using Xunit;

namespace ObnoNex.Tests
{
    public class Base64EncodingTests
    {
        [Fact]
        public void RoundTrips_AndRethrowsMalformedInputAsException()
        {
            Assert.Equal("YWJj", Base64Encoding.Base64Encode("abc"));
            Assert.Equal("user1@CORP é", Base64Encoding.Base64Decode(Base64Encoding.Base64Encode("user1@CORP é")));

            Assert.Throws<Exception>(() => Base64Encoding.Base64Decode("not base64!"));
        }
    }
}
