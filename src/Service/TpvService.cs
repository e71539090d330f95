/*
 * Turns a compact server descriptor into a SQL Server connection string plus an expected token,
 * then opens and vets a FreeSql instance. GenFsql drives the sequence: GenConnectionString parses
 * the descriptor, sometimes asking an HTTP lookup service through HttpGetString for the host. A
 * connection test follows, and CheckToken then compares the token with the one stored in the
 * database. Each failure is printed to the console and returns null, and any instance already
 * built is disposed first.
 */
using DORVOLIO.Model;
using DORVOLIO.Models.Dto;
using FreeSql;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace DORVOLIO.Service
{
    public static class TpvService
    {
        /// <summary>
        /// Returns (connection string, token), or (null, null) when no host is resolved. The token
        /// defaults to empty. Lookup HTTP errors are not caught and propagate to the caller.
        /// </summary>
        public static async Task<(string, string)> GenConnectionString(string ddns, string pw = null)
        {
            var _dbbase = "ds_shop";
            // sql server 登录名
            var _uid = "sa";
            var _pwd = EncryptTools.PP2000;
            var _serverIp = "";
            // 实例名，不是可以忽略
            var _serverName = @"\sqlexpress";
            // 端口号，不是1433都要带上
            var _serverPort = "1433";
            var _ddns_pw = pw;
            var _token = string.Empty;
            var _lookupUrl = System.Environment.GetEnvironmentVariable("SQL_LOOKUP_URL") ?? "https://sql-lookup.example/sql/";

            if (!string.IsNullOrWhiteSpace(ddns))
            {
                if (!ddns.EndsWith("==") && ddns.Contains(':')) // tpv16专用格式
                {
                    // 203.0.113.10:ds_shop:1200:pw:v14
                    var pieces = ddns.Split(':');
                    _dbbase = pieces[1];
                    ddns = pieces[0];
                    if (pieces.Length > 2)
                    {
                        _serverPort = pieces[2];
                    }
                    if (pieces.Length > 3)
                    {
                        _ddns_pw = pieces[3];
                    }
                    // Most host branches below set PP2011 themselves. This flag only matters for
                    // the domain-suffix host and the lookup fallback, which otherwise keep PP2000.
                    if (pieces.Length > 4 && pieces[4] == "v14")
                    {
                        _pwd = EncryptTools.PP2011;
                    }
                }
                else if (!ddns.EndsWith("==") && ddns.Contains('$')) // tpv32专用格式
                {
                    // 203.0.113.10$token
                    var pieces = ddns.Split('$');
                    ddns = pieces[0];
                    _token = pieces[1];
                }
                // A trailing "==" marks the host as AES-encrypted Base64. Spaces go back to '+'
                // because URL query decoding turns '+' into a space. If decryption fails,
                // _serverIp becomes null and the method returns (null, null).
                if (ddns.EndsWith("=="))    // 未授权
                {
                    try
                    {
                        ddns = ddns.Replace(" ", "+");
                        _serverIp = EncryptTools.CryptAES.DecryptByAES(ddns);
                        _pwd = EncryptTools.PP2011;
                    }
                    catch { }
                }
                else if (ddns.EndsWith("dnsdojo.com"))
                {
                    _serverIp = ddns;
                }
                else if (ddns.StartsWith("zaku"))
                {
                    _serverIp = ".";
                    // Replace removes every "zaku", not only the prefix. A remainder of one
                    // character or less keeps ds_shop. For example "zakushop2" gives database
                    // shop2 on the local server at port 1200.
                    var dbbase = ddns.Replace("zaku", "");
                    if (dbbase.Length > 1)
                    {
                        _dbbase = dbbase;
                    }
                    _pwd = EncryptTools.PP2011;
                    _serverPort = "1200";
                }
                else if (ddns.StartsWith("dev_"))   //开发
                {
                    _serverIp = ".";
                    var dbbase = ddns.Replace("dev_", "");
                    if (dbbase.Length > 1)
                    {
                        _dbbase = dbbase;
                    }
                    _pwd = EncryptTools.PP2011;
                    _serverPort = "1200";
                    // Without a '$' token, the password from the colon format or the pw argument
                    // becomes the expected token.
                    if (string.IsNullOrEmpty(_token)) _token = _ddns_pw;
                }
                else if (ddns.StartsWith("tpv24")) //支持动态数据库
                {
                    _serverIp = await HttpGetString(_lookupUrl + "?user=tpv24");
                    // Unlike the other prefixes, there is no length check here, so plain "tpv24"
                    // gives an empty database name.
                    _dbbase = ddns.Replace("tpv24", "");
                    _pwd = EncryptTools.PP2011;
                    _serverPort = "1200";
                    if (string.IsNullOrEmpty(_token)) _token = _ddns_pw;
                }
                else if (ddns.StartsWith("local"))
                {
                    _serverIp = "pos.example";
                    var dbbase = ddns.Replace("local", "");
                    if (dbbase.Length > 1)
                    {
                        _dbbase = dbbase;
                    }
                    _pwd = EncryptTools.PP2011;
                    _serverPort = "1200";
                    if (string.IsNullOrEmpty(_token)) _token = _ddns_pw;
                }
                else if (ddns == "." || ddns.StartsWith(".,"))
                {
                    _serverIp = ".";
                    if (ddns.StartsWith(".,"))
                    {
                        // For example ".,shop3" gives database shop3. The port stays 1433 unless
                        // the colon format set one.
                        _dbbase = ddns.Replace(".,", "");
                    }
                    _pwd = EncryptTools.PP2011;
                    if (string.IsNullOrEmpty(_token)) _token = _ddns_pw;
                }
                else
                {
                    var url = _lookupUrl + "?user=" + ddns + "&pw=" + _ddns_pw;
                    // The lookup response body is used verbatim as the host. An empty or blank
                    // body ends in (null, null).
                    _serverIp = await HttpGetString(url);
                }
            }
            //获取远程连接方式
            if (string.IsNullOrWhiteSpace(_serverIp))
            {
                return (null, null);
            }
            var serverNameFin = _serverIp + _serverName + "," + _serverPort;
            var connstr = "Data Source=" + serverNameFin + ";Initial Catalog=" + _dbbase + ";Persist Security Info=True;User ID=" + _uid + ";Password=" + _pwd + ";min pool size=1;connection lifetime=15";
            return (connstr, _token);
        }

        /// <summary>
        /// Returns false only when a type-11 row with a non-null token exists and differs from
        /// token; a null token then fails. A missing table, no such row, or any exception counts as
        /// authorized.
        /// </summary>
        public static bool CheckToken(IFreeSql fsql, string token)
        {
            bool authorized = true;
            try
            {
                if (fsql.DbFirst.ExistsTable("Tokens", true))
                {
                    // First takes whichever matching row the database returns first, since the
                    // query sets no ordering.
                    var tokenRow = fsql.Select<Tokens>().Where(a => (int)a.Type == 11 && a.Token != null).First();
                    if (tokenRow != null)
                    {
                        authorized = token == tokenRow.Token;
                        if (!authorized)
                        {
                            System.Console.WriteLine("未授权");
                        }
                    }
                    else
                    {
                        authorized = true;
                    }
                }
            }
            catch { }
            return authorized;
        }
        /// <summary>
        /// connectionString is the descriptor parsed by GenConnectionString, not a finished
        /// connection string, and no pw is passed. The caller owns the returned instance and must
        /// dispose it.
        /// </summary>
        public static async Task<IFreeSql> GenFsql(string connectionString, bool useMonitorCommand = false)
        {
            if (connectionString == null)
            {
                System.Console.WriteLine("数据连接未设置");
                return null;
            }
            var res = await TpvService.GenConnectionString(connectionString);
            if (res.Item1 == null)
            {
                System.Console.WriteLine("数据连接未设置");
                return null;
            }
            var fsqlBuilder = new FreeSqlBuilder().UseConnectionString(DataType.SqlServer, res.Item1);
            if (useMonitorCommand)
            {
                fsqlBuilder.UseMonitorCommand(cmd => System.Console.WriteLine($"\r\n SQL==> \r\n{cmd.CommandText}"), null);
            }
            // Values are written into the SQL text instead of being sent as command parameters.
            IFreeSql fsql = fsqlBuilder.UseNoneCommandParameter(true).Build();
            // Disposing on each failure releases the pooled connections this instance opened.
            if (!fsql.Ado.ExecuteConnectTest())
            {

                System.Console.WriteLine("数据连接失败");
                fsql.Dispose();
                return null;
            }
            var isAuthorizedToken = TpvService.CheckToken(fsql, res.Item2);
            if (!isAuthorizedToken)
            {
                System.Console.WriteLine("未授权");
                fsql.Dispose();
                return null;
            }
            return fsql;
        }
        /// <summary>
        /// A new client is created and disposed per call. GetStringAsync throws on a non-success
        /// status.
        /// </summary>
        internal static async Task<string> HttpGetString(string url)
        {
            using HttpClient http = new HttpClient();
            return await http.GetStringAsync(url);
        }
    }
}
