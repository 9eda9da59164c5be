// Stands in for the System Operator's (SO) "KITS" SOAP gateway: a server that commands other machines and is
// not rebuilt here. It serves the SOAP Put/Get that the product's client `kitsgw` calls (document/literal,
// namespace http://kits.so-ups.ru/gw) on http://127.0.0.1:<port>/ and answers each request from the files of its
// data folder (naming in data/README.txt); it records every request it receives in <data>/received/.
// Start: Modes.GatewayStub.exe [--port N] [--data DIR] [--background]; stops on Ctrl+C or end of input
// (with --background it does not read its input and runs until killed).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Modes.GatewayStub
{
    /// <summary>The gateway stand-in: an HttpListener that answers Put/Get from the data folder.</summary>
    public class Gateway : IDisposable
    {
        public const string Namespace = "http://kits.so-ups.ru/gw";
        public const string NotYetText = "The get call timed out before the backend could reply. (Reason Code 2033)";
        const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        class Reply
        {
            public string Xml;
            public string Fault;
            public bool NotYet;
        }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Reply> replies = new Dictionary<string, Reply>();
        readonly string data;
        readonly string received;
        int sequence;
        Thread thread;

        public Gateway(int port, string dataFolder)
        {
            data = Path.GetFullPath(dataFolder);
            received = Path.Combine(data, "received");
            Directory.CreateDirectory(received);
            sequence = Directory.GetFiles(received).Length;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true, Name = "GatewayStub" };
            thread.Start();
        }

        public void Dispose()
        {
            listener.Close();
            if (thread != null)
                thread.Join(5000);
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Gateway stand-in: " + ex.Message);
                    context.Response.Abort();
                }
            }
        }

        void Answer(HttpListenerContext context)
        {
            var request = new XmlDocument();
            request.Load(context.Request.InputStream);
            var ns = new XmlNamespaceManager(request.NameTable);
            ns.AddNamespace("s", SoapNamespace);
            var operation = request.SelectSingleNode("/s:Envelope/s:Body/*", ns) as XmlElement;

            var response = new XmlDocument();
            var body = (XmlElement)response.AppendChild(response.CreateElement("soap", "Envelope", SoapNamespace))
                .AppendChild(response.CreateElement("soap", "Body", SoapNamespace));
            string fault;
            if (operation != null && operation.LocalName == "Put")
                fault = Put(operation, body);
            else if (operation != null && operation.LocalName == "Get")
                fault = Get(operation, body);
            else
                fault = "Gateway stand-in: unknown operation";

            if (fault != null)
            {
                body.RemoveAll();
                var f = body.AppendChild(response.CreateElement("soap", "Fault", SoapNamespace));
                f.AppendChild(response.CreateElement("faultcode")).InnerText = "soap:Server";
                f.AppendChild(response.CreateElement("faultstring")).InnerText = fault;
                context.Response.StatusCode = 500;
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            using (var writer = XmlWriter.Create(context.Response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                response.Save(writer);
            context.Response.Close();
        }

        /// <summary>Put: records the request, chooses its reply, answers a new CorrelId.</summary>
        string Put(XmlElement put, XmlElement body)
        {
            var inData = put["InData", Namespace];
            XmlElement root = null;
            if (inData != null)
                foreach (XmlNode n in inData.ChildNodes)
                    if (root == null)
                        root = n as XmlElement;
            if (root == null)
                return "Gateway stand-in: Put without InData";

            var names = Names(root);
            var correlId = Guid.NewGuid().ToString("N");
            int number = Interlocked.Increment(ref sequence);
            var record = new XmlDocument();
            record.AppendChild(record.CreateComment(string.Format(" From: {0} To: {1} CorrelId: {2} ",
                Text(put, "From"), Text(put, "To"), correlId).Replace("--", "- -")));
            record.AppendChild(record.ImportNode(root, true));
            record.Save(Path.Combine(received, string.Format("{0:D4}_{1}.xml", number, names[0])));

            var reply = Choose(root, names);
            lock (replies)
                replies[correlId] = reply;
            Console.WriteLine("Put {0:D4} {1} -> {2}{3}", number, names[0], correlId,
                reply.Fault != null ? " (fault)" : reply.NotYet ? " (not yet once)" : "");

            body.AppendChild(body.OwnerDocument.CreateElement("gw", "PutResponse", Namespace))
                .AppendChild(body.OwnerDocument.CreateElement("gw", "CorrelId", Namespace)).InnerText = correlId;
            return null;
        }

        /// <summary>Get: the reply for the MsgId; MQ 2033 while it is "not yet" or when there is none.</summary>
        string Get(XmlElement get, XmlElement body)
        {
            var msgId = Text(get, "MsgId");
            Reply reply;
            lock (replies)
            {
                if (!replies.TryGetValue(msgId, out reply) || reply.NotYet)
                {
                    if (reply != null)
                        reply.NotYet = false;
                    Console.WriteLine("Get {0}: 2033", msgId);
                    return NotYetText;
                }
                replies.Remove(msgId);
            }
            Console.WriteLine("Get {0}: {1}", msgId, reply.Fault != null ? "fault" : "reply");
            if (reply.Fault != null)
                return reply.Fault;

            var doc = body.OwnerDocument;
            var outData = body.AppendChild(doc.CreateElement("gw", "GetResponse", Namespace))
                .AppendChild(doc.CreateElement("gw", "OutData", Namespace));
            var answer = new XmlDocument();
            try
            {
                answer.LoadXml(reply.Xml);
            }
            catch (XmlException ex)
            {
                return "Gateway stand-in: the reply file is not XML: " + ex.Message;
            }
            outData.AppendChild(doc.ImportNode(answer.DocumentElement, true));
            return null;
        }

        /// <summary>File names to look for, most specific first (the first also names the record).</summary>
        static List<string> Names(XmlElement root)
        {
            var names = new List<string>();
            if (root.Name == "getdata")
            {
                var query = root.GetAttribute("query");
                if (root.GetAttribute("subquery") != "")
                    names.Add(query + "_" + root.GetAttribute("subquery"));
                names.Add(query);
            }
            else if (root.Name == "acknowledge")
            {
                if (root.GetAttribute("datatype") != "")
                    names.Add("acknowledge_" + root.GetAttribute("datatype"));
                names.Add("acknowledge");
            }
            else
            {
                names.Add(root.Name);
                names.Add("maket");
            }
            return names;
        }

        /// <summary>The reply from the data folder: &lt;name&gt;[_&lt;date&gt;].fault / .xml / .notyet.</summary>
        Reply Choose(XmlElement root, List<string> names)
        {
            var date = root.GetAttribute("datetime");
            foreach (var name in names)
                foreach (var file in date.Length >= 10 ? new[] { name + "_" + date.Substring(0, 10), name } : new[] { name })
                {
                    var path = Path.Combine(data, file);
                    if (File.Exists(path + ".fault"))
                    {
                        var text = File.ReadAllText(path + ".fault").Trim();
                        return new Reply { Fault = text != "" ? text : "Gateway stand-in: fault for " + file };
                    }
                    if (File.Exists(path + ".xml") || File.Exists(path + ".notyet"))
                    {
                        var reply = File.Exists(path + ".xml") ? new Reply { Xml = Fill(File.ReadAllText(path + ".xml"), root) } : Default(root, names);
                        reply.NotYet = File.Exists(path + ".notyet");
                        return reply;
                    }
                }
            return Default(root, names);
        }

        /// <summary>Without a file: &lt;reply/&gt; to acknowledge and makets, a fault to getdata.</summary>
        Reply Default(XmlElement root, List<string> names)
        {
            if (root.Name != "getdata")
                return new Reply { Xml = "<reply/>" };
            return new Reply { Fault = "Gateway stand-in: no reply file " + string.Join(" / ", names) + ".xml in " + data };
        }

        /// <summary>{attribute} in a reply file takes the value of the request's attribute (e.g. {datetime}).</summary>
        static string Fill(string text, XmlElement root)
        {
            foreach (XmlAttribute a in root.Attributes)
                text = text.Replace("{" + a.LocalName + "}", a.Value);
            return text;
        }

        static string Text(XmlElement parent, string name)
        {
            var e = parent[name, Namespace];
            return e != null ? e.InnerText : "";
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            int port = int.Parse(ConfigurationManager.AppSettings["Port"] ?? "8701");
            string data = ConfigurationManager.AppSettings["DataFolder"] ?? "data";
            bool background = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                    port = int.Parse(args[++i]);
                else if (args[i] == "--data" && i + 1 < args.Length)
                    data = args[++i];
                else if (args[i] == "--background")
                    background = true;
                else
                {
                    Console.Error.WriteLine("usage: Modes.GatewayStub.exe [--port N] [--data DIR] [--background]");
                    return 2;
                }
            }
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var gateway = new Gateway(port, data))
            {
                gateway.Start();
                Console.WriteLine("SO gateway stand-in on http://127.0.0.1:{0}/, data {1}", port, Path.GetFullPath(data));
                if (!background)
                    new Thread(() => { while (Console.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
