/*
 * Runs the SOAP gateway client end to end against the in-process gateway stub. Each test first
 * writes reply files into a temporary folder, then sends a request through Put and collects the
 * reply through Get, keyed by the CorrelId that Put returns. The constructor picks a free loopback
 * port, creates the folder and starts the stub on both. Dispose stops the stub and removes the
 * folder, including the requests the stub recorded under received. Exchange is the shared driver:
 * it chains the asynchronous calls and retries Get while the not-yet fault comes back, so tests
 * can assert on the reply, the error and the retry count.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Modes.GatewayStub;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Клиент шлюза СО kitsgw (SOAP Put, затем Get по CorrelId) против заглушки шлюза на свободном порту
    /// с временной папкой ответов
    /// </summary>
    public class GatewayTests : IDisposable
    {
        /// <summary>
        /// Exchange compares a Get fault's message with this text by exact equality. Only a fault
        /// worded exactly like this is retried; any other message ends the exchange as an error.
        /// </summary>
        const string NotYet = "The get call timed out before the backend could reply. (Reason Code 2033)";

        /// <summary>
        /// xUnit creates a new instance for each test, and each instance gets its own folder, so
        /// reply files and received records of different tests never mix.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "modes_gw_" + Guid.NewGuid().ToString("N"));
        readonly string url;
        readonly Gateway gateway;

        public GatewayTests()
        {
            Directory.CreateDirectory(data);
            // Port 0 asks the OS for a free port. The listener is stopped right away so the stub
            // can bind the same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            url = "http://127.0.0.1:" + port + "/";
            // The stub answers from the files in data and records the requests it receives there.
            gateway = new Gateway(port, data);
            gateway.Start();
        }

        /// <summary>
        /// The stub is disposed first, then the folder is deleted recursively together with its
        /// received subfolder.
        /// </summary>
        public void Dispose()
        {
            gateway.Dispose();
            Directory.Delete(data, true);
        }

        /// <summary>
        /// Обмен, как его ведёт MessageManager.MessageSender: PutAsync, по PutCompleted - GetAsync,
        /// на отказ 2033 - повторный GetAsync; вызывающий поток ждёт событий; proxy - с NTLM
        /// </summary>
        (XmlElement Reply, Exception Error, int NotYet) Exchange(string request, string proxy = null)
        {
            // The request must be well-formed XML, because LoadXml throws otherwise. Its document
            // element becomes the Put body.
            var doc = new XmlDocument();
            doc.LoadXml(request);
            XmlElement reply = null;
            Exception error = null;
            int notYet = 0;
            string correlId = null;
            // Set once, when the exchange ends with a reply or an error. The test thread blocks on
            // it while the completion callbacks drive the exchange.
            var done = new ManualResetEvent(false);
            // The proxy flag follows whether a proxy address was passed, so the default call goes
            // direct.
            using (var kits = new kitsgw(url, "modes", "secret", proxy, proxy != null, "modes", "secret"))
            {
                // Per-call timeout, kept below the 30000 ms wait further down.
                kits.Timeout = 20000;
                // A failed Put ends the exchange at once. A successful Put passes its CorrelId as
                // the MsgId of the first Get.
                kits.PutCompleted += (s, e) =>
                {
                    if (e.Error != null)
                    {
                        error = e.Error;
                        done.Set();
                        return;
                    }
                    correlId = e.Result.CorrelId;
                    kits.GetAsync(new Get { MsgId = correlId });
                };
                kits.GetCompleted += (s, e) =>
                {
                    // Only the not-yet fault is retried, at most 20 times. The post-increment
                    // compares the old count, so the 21st not-yet fault fails the test (0 < 20 ...
                    // 20 < 20). It is then reported as the error, with notYet left at 21.
                    if (e.Error != null && e.Error.Message == NotYet && notYet++ < 20)
                    {
                        kits.GetAsync(new Get { MsgId = correlId });
                        return;
                    }
                    // Success or any other fault ends the exchange. Result is read only when there
                    // is no error, because reading Result on a failed call throws.
                    error = e.Error;
                    if (error == null)
                        reply = e.Result.OutData;
                    done.Set();
                };
                kits.PutAsync(new Put { From = "MODES_FROM", To = "SO_TO", InData = doc.DocumentElement });
                Assert.True(done.WaitOne(30000), "no answer from the gateway");
            }
            return (reply, error, notYet);
        }

        /// <summary>
        /// Puts a reply file into the folder the stub serves. Tests name the files after the query,
        /// optionally with a date or subquery, and use .fault and .notyet variants.
        /// </summary>
        void Data(string name, string text)
        {
            File.WriteAllText(Path.Combine(data, name), text);
        }

        [Fact]
        public void DataReplyForTheDayAskedAndTheRequestRecorded()
        {
            // The {datetime} placeholder is filled from the request's datetime attribute, as the
            // first assertion shows. A file dated for a requested day takes precedence for that
            // day.
            Data("pg_info.xml", "<pg_info><pg_date date=\"{datetime}\" plan1=\"2024-01-30T18:00:00\"/></pg_info>");
            Data("pg_info_2024-02-02.xml", "<pg_info/>");

            var r = Exchange("<getdata query=\"pg_info\" datetime=\"2024-02-01T00:00:00\"/>");

            Assert.Null(r.Error);
            Assert.Equal("<pg_info><pg_date date=\"2024-02-01T00:00:00\" plan1=\"2024-01-30T18:00:00\" /></pg_info>", r.Reply.OuterXml);
            Assert.Equal("<pg_info />", Exchange("<getdata query=\"pg_info\" datetime=\"2024-02-02T00:00:00\"/>").Reply.OuterXml);

            // Each request is stored under received as a four-digit running number plus the query
            // name. The Put's From and To appear in the first node, ahead of the root element.
            var recorded = new XmlDocument();
            recorded.Load(Path.Combine(data, "received", "0001_pg_info.xml"));
            Assert.Contains("From: MODES_FROM To: SO_TO", recorded.FirstChild.Value);
            Assert.Equal("2024-02-01T00:00:00", recorded.DocumentElement.GetAttribute("datetime"));
            Assert.True(File.Exists(Path.Combine(data, "received", "0002_pg_info.xml")));
        }

        [Fact]
        public void AcknowledgeAndMaketWithoutFilesGetDefaultReply()
        {
            // With no reply file, both kinds of request get an element named reply. The recorded
            // acknowledge file name also carries the datatype.
            var r = Exchange("<acknowledge datatype=\"back\" subdatatype=\"0\" datetime=\"2024-02-01T00:00:00\"/>");
            Assert.Null(r.Error);
            Assert.Equal("reply", r.Reply.Name);
            Assert.Equal("reply", Exchange("<m53500 type=\"vsvgo\" clientid=\"C1\"/>").Reply.Name);
            Assert.True(File.Exists(Path.Combine(data, "received", "0001_acknowledge_back.xml")));
            Assert.True(File.Exists(Path.Combine(data, "received", "0002_m53500.xml")));
        }

        [Fact]
        public void SoErrorReplyIsPassedThrough()
        {
            // An error reply from the other side is an ordinary reply element, not a fault, so it
            // reaches the caller as data.
            Data("back_data_0.xml", "<message iserror=\"1\" text=\"Данные не готовы\"/>");

            var r = Exchange("<getdata query=\"back_data\" datetime=\"2024-02-01\" subquery=\"0\"/>");

            Assert.Null(r.Error);
            Assert.Equal("message", r.Reply.Name);
            Assert.Equal("1", r.Reply.GetAttribute("iserror"));
            Assert.Equal("Данные не готовы", r.Reply.GetAttribute("text"));
        }

        [Fact]
        public void GatewayFaultAndMissingFileSurfaceAsError()
        {
            // A .fault file makes the stub answer with a fault, and its text becomes the exception
            // message. A query with no file at all also ends as an error.
            Data("pg_data.fault", "Очередь шлюза недоступна");

            var r = Exchange("<getdata query=\"pg_data\" datetime=\"2024-02-01\" subquery=\"1\"/>");

            Assert.Null(r.Reply);
            Assert.Equal("Очередь шлюза недоступна", r.Error.Message);
            Assert.Contains("no reply file", Exchange("<getdata query=\"db_model\"/>").Error.Message);
        }

        [Fact]
        public void ProxyGivenAsHostAndPortWithNtlmCarriesTheExchange()
        {
            Data("version.xml", "<data db_reestr=\"2024-01-10T00:00:00\"/>");

            // proxy - сама заглушка (принимает запрос с полным адресом), задана без схемы
            var r = Exchange("<getdata query=\"version\"/>", new Uri(url).Authority);

            Assert.Null(r.Error);
            Assert.Equal("2024-01-10T00:00:00", r.Reply.GetAttribute("db_reestr"));
        }

        [Fact]
        public void NotYetOnceThenData()
        {
            Data("version.xml", "<data db_reestr=\"2024-01-10T00:00:00\"/>");
            // An empty .notyet file makes the stub answer with the not-yet fault before the data,
            // so exactly one retry is counted.
            Data("version.notyet", "");

            var r = Exchange("<getdata query=\"version\"/>");

            Assert.Equal(1, r.NotYet);
            Assert.Null(r.Error);
            Assert.Equal("2024-01-10T00:00:00", r.Reply.GetAttribute("db_reestr"));
        }
    }
}
