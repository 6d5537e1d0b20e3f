// Small working replacement of the marking service's codes/check method, written from what
// KKMLib.FairMark.MarkChecker sends and reads. Usage: MarkService.exe PORT CODES_FILE; it listens on
// 127.0.0.1:PORT. CODES_FILE is a JSON array of the codes the service knows:
//   [{"cis":"0104...","valid":true,"utilised":true,"isBlocked":false,"expireDate":"2027-01-01","sold":false,"verified":true}]
// POST /codes/check {"codes":[...]} answers {"codes":[...],"reqId":"…","reqTimestamp":…}: each known
// code with its state from the file (found), each unknown one {"cis":…,"found":false}; the file is
// read on every request, a code is matched without its GS (0x1D) separators.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MarkService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var address = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "8766")}/";
            var codesFile = Path.GetFullPath(args.Length > 1 ? args[1] : "codes.json");
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Console.WriteLine($"LISTENING {address} {codesFile}");
            while (true)
            {
                var context = listener.GetContext();
                var status = 200;
                string answer;
                try
                {
                    if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath.TrimEnd('/') != "/codes/check")
                    {
                        throw new InvalidOperationException("Неизвестный метод " + context.Request.Url.AbsolutePath);
                    }
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var known = JArray.Parse(File.ReadAllText(codesFile)).Cast<JObject>().ToDictionary(x => Plain((string)x["cis"]));
                    var codes = JObject.Parse(body)["codes"].Select(x => (string)x).Select(code =>
                    {
                        var item = known.TryGetValue(Plain(code), out var found) ? (JObject)found.DeepClone() : new JObject { ["found"] = false };
                        item["cis"] = code;
                        item["found"] = item["found"] ?? true;
                        return item;
                    });
                    answer = JsonConvert.SerializeObject(new { codes, reqId = Guid.NewGuid().ToString(), reqTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                    Console.WriteLine("CHECK " + body);
                }
                catch (Exception e)
                {
                    status = 400;
                    answer = JsonConvert.SerializeObject(new { error = e.Message });
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string Plain(string code) => (code ?? "").Replace("\u001d", "");
    }
}
