/*
 * Tests PNValidationService's list matching, HDI version lookup, caching and server-error handling
 * against a loopback HttpListener. The static constructor picks a free port, starts the listener
 * and sets GRMU_SERVER, and a background loop answers each request with the current status code
 * and either the blacklist text, for /grmu-blacklist.aspx, or the allowlist text for any other
 * path. Tests change these static values, and the per-test constructor resets them and clears the
 * service cache, so each test starts with empty lists and nothing cached.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelriDor;
using Xunit;

namespace WelriDor.Tests
{
    /// <summary>
    /// Serves the two PN lists from a loopback HttpListener that GRMU_SERVER points at.
    /// </summary>
    public class PNValidationServiceTests
    {
        private static readonly HttpListener listener = new HttpListener();
        private static string blacklist = "";
        private static string allowlist = "";
        private static int statusCode = 200;
        private static int requestCount;

        static PNValidationServiceTests()
        {
            // Binding to port 0 lets the system choose a free port; the probe is stopped at once
            // so the listener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string server = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(server + "/");
            listener.Start();
            Environment.SetEnvironmentVariable("GRMU_SERVER", server);
            Task.Run(Serve);
        }

        private static async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                // Interlocked because Serve runs on a pool thread while tests read the count.
                Interlocked.Increment(ref requestCount);
                string body = context.Request.Url.AbsolutePath == "/grmu-blacklist.aspx" ? blacklist : allowlist;
                byte[] data = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = statusCode;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Runs before each test, since xUnit creates a new instance for every test.
        /// </summary>
        public PNValidationServiceTests()
        {
            statusCode = 200;
            blacklist = "";
            allowlist = "";
            PNValidationService.ClearCache();
        }

        private static void AgeCache(string fieldName)
        {
            // Moves a private cache time six minutes back, past the five-minute lifetime; a
            // renamed field makes GetField return null and this throw.
            typeof(PNValidationService).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, DateTime.Now.AddMinutes(-6));
        }

        [Fact]
        public async Task Blacklist_ExactMatchIgnoresCaseAndSpaces()
        {
            // Entries are trimmed and compared ignoring case, and "HDI1" after the comma is a
            // version, so " AB1234 " matches; exact lookup neither matches prefixes nor expands
            // "EX15*".
            blacklist = "  ab1234 ,HDI1\nEX15*\n";

            Assert.True(await PNValidationService.IsInBlacklistAsync(" AB1234 "));
            Assert.False(await PNValidationService.IsInBlacklistAsync("AB12345"));
            Assert.False(await PNValidationService.IsInBlacklistAsync("EX1500"));
        }

        [Fact]
        public async Task BlacklistPrefix_MatchesWithAndWithoutWildcard()
        {
            // Prefix lookup matches "AB12" without a star and "EX15*" ignoring case, while the
            // lone "*" matches neither ZZ99 nor the empty PN.
            blacklist = "*\r\nAB12\r\nEX15*\r\n";

            Assert.True(await PNValidationService.IsPrefixInBlacklistAsync("AB123"));
            Assert.True(await PNValidationService.IsPrefixInBlacklistAsync("ex1500"));
            Assert.False(await PNValidationService.IsPrefixInBlacklistAsync("ZZ99"));
            Assert.False(await PNValidationService.IsPrefixInBlacklistAsync(""));
        }

        [Fact]
        public async Task BlacklistHdiVersion_PassesOverMatchesWithoutVersion()
        {
            // For EX1500, "EX15*" has no version and "EX1, " a blank one, so both are passed over
            // and "EX*,HDI2601" wins before "E,HDI9999".
            blacklist = "EX15*\nEX1, \nEX*,HDI2601\nE,HDI9999\n";

            Assert.Equal("HDI2601", await PNValidationService.GetBlacklistHdiVersionAsync("EX1500"));
            Assert.Null(await PNValidationService.GetBlacklistHdiVersionAsync("ZZ1500"));
        }

        [Fact]
        public async Task Allowlist_WildcardMatchesByPrefixPlainOnlyExactly()
        {
            // CU8800 takes its exact entry's HDI2601 although "CU88*" also matches; CU880 only
            // matches "CU88*", giving HDI9999; CU7700 and CU99 match with no usable version, so
            // null.
            allowlist = "CU77*\nCU8800,HDI2601\nCU88*,HDI9999\nCU99, \n";

            Assert.True(await PNValidationService.IsInCustomizedAllowlistAsync("cu7700"));
            Assert.True(await PNValidationService.IsInCustomizedAllowlistAsync("CU99"));
            Assert.False(await PNValidationService.IsInCustomizedAllowlistAsync("CU990"));
            Assert.Equal("HDI2601", await PNValidationService.GetCustomizedHdiVersionAsync("CU8800"));
            Assert.Equal("HDI9999", await PNValidationService.GetCustomizedHdiVersionAsync("CU880"));
            Assert.Null(await PNValidationService.GetCustomizedHdiVersionAsync("CU7700"));
            Assert.Null(await PNValidationService.GetCustomizedHdiVersionAsync("CU99"));
        }

        [Fact]
        public async Task Cache_ChangedListSeenOnlyAfterClearOrItsOwnFiveMinutes()
        {
            blacklist = "AB1234";
            allowlist = "CU8800";
            Assert.True(await PNValidationService.IsInBlacklistAsync("AB1234"));
            Assert.True(await PNValidationService.IsInCustomizedAllowlistAsync("CU8800"));

            // The server lists changed, but the fresh cached blacklist still answers, so EX1500 is
            // not found.
            blacklist = "EX1500";
            allowlist = "CU9900";
            Assert.False(await PNValidationService.IsInBlacklistAsync("EX1500"));

            // An allowlist fetch does not make an aged blacklist look fresh.
            AgeCache("_blacklistCacheTime");
            AgeCache("_customizedAllowlistCacheTime");
            Assert.True(await PNValidationService.IsInCustomizedAllowlistAsync("CU9900"));
            Assert.True(await PNValidationService.IsInBlacklistAsync("EX1500"));

            allowlist = "CU1000";
            // Clearing forces a refetch even though the allowlist cache time is still fresh.
            PNValidationService.ClearCache();
            Assert.True(await PNValidationService.IsInCustomizedAllowlistAsync("CU1000"));
        }

        [Fact]
        public async Task ServerError_GivesCachedListOrNothing()
        {
            // With no cache, a 500 gives false and null rather than an exception.
            statusCode = 500;
            Assert.False(await PNValidationService.IsInBlacklistAsync("AB1234"));
            Assert.Null(await PNValidationService.GetCustomizedHdiVersionAsync("CU8800"));

            statusCode = 200;
            blacklist = "AB1234";
            Assert.True(await PNValidationService.IsInBlacklistAsync("AB1234"));

            statusCode = 500;
            AgeCache("_blacklistCacheTime");
            int before = requestCount;
            // The aged cache causes exactly one request, and after the 500 the cached list still
            // answers.
            Assert.True(await PNValidationService.IsInBlacklistAsync("AB1234"));
            Assert.Equal(before + 1, requestCount);
        }
    }
}
