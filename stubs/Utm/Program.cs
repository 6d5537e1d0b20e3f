// Small working replacement of the UTM (the EGAIS transport module, an HTTP service), written from
// the calls the agent makes. Usage: Utm.exe PORT FOLDER [FSRAR_ID]; it listens on 127.0.0.1:PORT.
// - GET /diagnosis: the FSRAR id as <CERTIFICATE><CN>…</CN></CERTIFICATE>;
// - documents put in FOLDER/out/<type>/<id>.xml are listed by GET /opt/out as
//   <A><url replyId="…">…/opt/out/<type>/<id></url></A> (replyId: the document's ReplyId element),
//   served by GET on that URL and removed by DELETE;
// - POST to any other path with a multipart xml_file: the document is stored in FOLDER/in/<path>/,
//   a cheque (a ChequeV4 / Cheque document) is answered with <A><url>…</url><sign>…</sign></A>
//   computed from it, any other document with <A><url>transport id</url></A>; a document that is not
//   well-formed XML is answered 500 with the parser's error.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Utm
{
    public static class Program
    {
        private static string _Folder;
        private static string _FsrarId;
        private static string _Address;

        public static void Main(string[] args)
        {
            _Address = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "8080")}/";
            _Folder = Path.GetFullPath(args.Length > 1 ? args[1] : "utm");
            _FsrarId = args.Length > 2 ? args[2] : "030000000000001";
            Directory.CreateDirectory(Path.Combine(_Folder, "out"));
            var listener = new HttpListener();
            listener.Prefixes.Add(_Address);
            listener.Start();
            Console.WriteLine($"LISTENING {_Address} {_Folder}");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Answer(context, 500, $"<error>{SecurityElement(e.Message)}</error>");
                }
            }
        }

        private static string SecurityElement(string text) => System.Security.SecurityElement.Escape(text);

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            Console.WriteLine($"{request.HttpMethod} {path}");
            if (request.HttpMethod == "GET" && path == "/diagnosis")
            {
                Answer(context, 200, $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><CERTIFICATE><CN>{_FsrarId}</CN></CERTIFICATE>");
            }
            else if (request.HttpMethod == "GET" && path.TrimEnd('/') == "/opt/out")
            {
                var urls = Directory.GetFiles(Path.Combine(_Folder, "out"), "*.xml", SearchOption.AllDirectories).OrderBy(x => x).Select(file =>
                {
                    var reply = Regex.Match(File.ReadAllText(file), "<(?:\\w+:)?ReplyId>([^<]*)<").Groups[1].Value;
                    var relative = file.Substring(Path.Combine(_Folder, "out").Length + 1).Replace('\\', '/');
                    return $"<url replyId=\"{reply}\">{_Address}opt/out/{relative.Substring(0, relative.Length - 4)}</url>";
                });
                Answer(context, 200, $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><A>{string.Concat(urls)}<ver>2</ver></A>");
            }
            else if (path.StartsWith("/opt/out/") && (request.HttpMethod == "GET" || request.HttpMethod == "DELETE"))
            {
                var file = Path.Combine(_Folder, "out", path.Substring("/opt/out/".Length)) + ".xml";
                if (!File.Exists(file))
                {
                    Answer(context, 404, "<error>Документ не найден</error>");
                }
                else if (request.HttpMethod == "GET")
                {
                    Answer(context, 200, File.ReadAllText(file));
                }
                else
                {
                    File.Delete(file);
                    Answer(context, 200, "");
                }
            }
            else if (request.HttpMethod == "POST")
            {
                Post(context, path);
            }
            else
            {
                Answer(context, 404, "<error>Неизвестный запрос</error>");
            }
        }

        private static void Post(HttpListenerContext context, string path)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var boundary = "--" + context.Request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
            var part = body.Split(new[] { boundary }, StringSplitOptions.None).First(x => x.Contains("name=xml_file") || x.Contains("name=\"xml_file\""));
            var document = part.Substring(part.IndexOf("\r\n\r\n") + 4).TrimEnd('\r', '\n');

            var xml = new XmlDocument();
            try
            {
                xml.LoadXml(document);
            }
            catch (XmlException e)
            {
                Answer(context, 500, $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><A><error>{SecurityElement(e.Message)}</error><ver>2</ver></A>");
                return;
            }

            var folder = Path.Combine(_Folder, "in", path.Trim('/').Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(folder);
            var id = Guid.NewGuid().ToString();
            File.WriteAllText(Path.Combine(folder, id + ".xml"), document);

            if (xml.GetElementsByTagName("*").Cast<XmlElement>().Any(x => x.LocalName.StartsWith("Cheque")))
            {
                var sign = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(document))).Replace("-", "");
                var url = $"{_Address}check?id={id}&cn={_FsrarId}&sign={sign.Substring(0, 16)}";
                Answer(context, 200, $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><A><url>{SecurityElement(url)}</url><sign>{sign}</sign><ver>2</ver></A>");
            }
            else
            {
                Answer(context, 200, $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><A><url>{id}</url><ver>2</ver></A>");
            }
        }

        private static void Answer(HttpListenerContext context, int status, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
