// Stand-in for the address-lookup web service: GET /sql/?user=U[&pw=P] answers U's address from <data folder>/lookup.txt.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Servers
{
    public static class LookupStandIn
    {
        public static void Start(string folder, int port)
        {
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/sql/");
            http.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await http.GetContextAsync();
                    var query = ctx.Request.QueryString;
                    // 每行：user address [password]；有密码时 pw 须相同，否则答空
                    var found = File.ReadLines(Path.Combine(folder, "lookup.txt"))
                        .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        .FirstOrDefault(f => f.Length > 1 && f[0] == query["user"] && (f.Length < 3 || f[2] == query["pw"]));
                    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(found?[1] ?? ""));
                    ctx.Response.Close();
                }
            });
        }
    }
}
