/*
 * Takes an address string as its only argument, prints the connection string and token that
 * TpvService derives from it, then reports whether GenFsql returned a client for it.
 */
using DORVOLIO.Service;
using System.Threading.Tasks;

namespace Example
{
    // dotnet run --project example -- <ddns>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var (connectionString, token) = await TpvService.GenConnectionString(args[0]);
            System.Console.WriteLine($"connection string: {connectionString}\ntoken: {token}");
            var fsql = await TpvService.GenFsql(args[0], true);
            System.Console.WriteLine(fsql != null ? "connected" : "no connection");
        }
    }
}
