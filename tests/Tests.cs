/*
 * Checks the EncryptTools AES round trip, both password-hash forms and Str2hex, then checks
 * TpvService: the connection string and token for each address form, and when GenFsql returns a
 * client. The static constructor runs before any TpvServiceTests case. It writes lookup.txt and
 * ds_shop.db into a new temp folder, starts SqlServerStandIn and LookupStandIn on loopback ports
 * and points SQL_LOOKUP_URL at the lookup.
 */
using DORVOLIO.Model;
using DORVOLIO.Service;
using Microsoft.Data.Sqlite;
using Servers;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace DORVOLIO.Tests
{
    public class EncryptToolsTests
    {
        [Fact]
        public void AesRoundTripsAndRejectsOtherText()
        {
            Assert.Equal("127.0.0.1", EncryptTools.CryptAES.DecryptByAES(EncryptTools.CryptAES.EncryptByAES("127.0.0.1")));
            // A string that is not a valid cipher is expected to give null rather than throw.
            Assert.Null(EncryptTools.CryptAES.DecryptByAES("not a cipher"));
        }
        [Fact]
        public void PasswordHashInBothForms()
        {
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d9527==", EncryptTools.passwordhash("abc"));
            Assert.Equal("new byte[] { 0xa9,0x99,0x3e,0x36,0x47,0x06,0x81,0x6a,0xba,0x3e,0x25,0x71,0x78,0x50,0xc2,0x6c,0x9c,0xd0,0xd8,0x9d } ", EncryptTools.passwordhash("abc", false));
        }
        [Fact]
        public void Str2hexWithAndWithoutLength()
        {
            Assert.Equal("ff", EncryptTools.CryptAES.Str2hex("255"));
            Assert.Equal("ff", EncryptTools.CryptAES.Str2hex("25599", 3));
        }
    }

    public class TpvServiceTests
    {
        /// <summary>
        /// Static field initializers run before the static constructor body, so SqlPort already
        /// holds a port when the constructor passes it to SqlServerStandIn.Start.
        /// </summary>
        private static readonly int SqlPort = FreePort();

        // SQL Server 与地址查询的替身，在本进程内、回环地址上
        static TpvServiceTests()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // tpv24 has no password, so the lookup answers it for any pw. shop1 is answered only
            // when pw is pw1, and the theory pairs shop1 with pw1 for an address and with bad for
            // null.
            File.WriteAllText(Path.Combine(folder, "lookup.txt"), "tpv24 127.0.0.1\nshop1 127.0.0.1 pw1\n");
            using (var db = new SqliteConnection("Data Source=" + Path.Combine(folder, "ds_shop.db")))
            {
                db.Open();
                var cmd = db.CreateCommand();
                // GenFsqlChecksTheShopToken expects secret, stored under Type 11 after a NULL Type
                // 11 token, to connect, and expects other, stored under Type 12, to be refused.
                cmd.CommandText = "CREATE TABLE Tokens (Type INTEGER, Token TEXT); INSERT INTO Tokens VALUES (12, 'other'), (11, NULL), (11, 'secret')";
                cmd.ExecuteNonQuery();
            }
            SqlServerStandIn.Start(folder, SqlPort);
            var lookupPort = FreePort();
            LookupStandIn.Start(folder, lookupPort);
            Environment.SetEnvironmentVariable("SQL_LOOKUP_URL", $"http://127.0.0.1:{lookupPort}/sql/");
        }
        private static int FreePort()
        {
            // Port 0 makes the system pick an unused port, which is read before the listener is
            // stopped.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Theory]
        [InlineData(".:db1:1433:pw", @"Data Source=.\sqlexpress,1433;Initial Catalog=db1", "pw")]
        [InlineData("shop.dnsdojo.com$tk", @"Data Source=shop.dnsdojo.com\sqlexpress,1433;Initial Catalog=ds_shop", "tk")]
        [InlineData("F3ehlYnRRn25rer54YK2bA==", @"Data Source=127.0.0.1\sqlexpress,1433;Initial Catalog=ds_shop", "")]
        [InlineData("shop.dnsdojo.com", @"Data Source=shop.dnsdojo.com\sqlexpress,1433;Initial Catalog=ds_shop", "")]
        [InlineData("zakudb2", @"Data Source=.\sqlexpress,1200;Initial Catalog=db2", "")]
        [InlineData("dev_db3", @"Data Source=.\sqlexpress,1200;Initial Catalog=db3", null)]
        [InlineData("localdb4", @"Data Source=pos.example\sqlexpress,1200;Initial Catalog=db4", null)]
        [InlineData(".", @"Data Source=.\sqlexpress,1433;Initial Catalog=ds_shop", null)]
        [InlineData(".,db5", @"Data Source=.\sqlexpress,1433;Initial Catalog=db5", null)]
        [InlineData("", null, null)]
        [InlineData("tpv24db6", @"Data Source=127.0.0.1\sqlexpress,1200;Initial Catalog=db6", null)]
        [InlineData("shop1:ds_shop:14330:pw1", @"Data Source=127.0.0.1\sqlexpress,14330;Initial Catalog=ds_shop", "")]
        [InlineData("shop1:ds_shop:14330:bad", null, null)]
        public async Task GenConnectionStringForEachAddressForm(string ddns, string server, string token)
        {
            var (connectionString, gotToken) = await TpvService.GenConnectionString(ddns);
            // Only the text before ";Persist" is compared; when no connection string is produced,
            // ?. yields null, which matches the rows that expect null.
            Assert.Equal(server, connectionString?.Split(";Persist")[0]);
            Assert.Equal(token, gotToken);
        }
        [Theory]
        [InlineData("ds_shop", "secret", true)]
        [InlineData("ds_shop", "other", false)]
        [InlineData("no_tokens", "any", true)]
        public async Task GenFsqlChecksTheShopToken(string db, string token, bool connected)
        {
            // no_tokens has no file in the folder, so SqlServerStandIn opens a new empty SQLite
            // database without a Tokens table, and that case expects a client for any token.
            Assert.Equal(connected, await TpvService.GenFsql($".:{db}:{SqlPort}:{token}") != null);
        }
        [Fact]
        public async Task GenFsqlGivesNullWithoutServerOrAddress()
        {
            // FreePort returns a port that nothing listens on, so the connection fails and null is
            // expected instead of an exception.
            Assert.Null(await TpvService.GenFsql($".:ds_shop:{FreePort()}:secret"));
            Assert.Null(await TpvService.GenFsql(null));
        }
    }
}
