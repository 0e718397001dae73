using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyleNor.Config;
using Xunit;

namespace CyleNor.Tests
{
    [Collection("Portal")]
    public class LogTests
    {
        private readonly PortalFixture fixture;

        public LogTests(PortalFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Builds one core log record. The payload is inserted unescaped, so it must contain no
        /// quotes or backslashes.
        /// </summary>
        private static string Line(string type, string payload)
        {
            return "{\"type\":\"" + type + "\",\"payload\":\"" + payload + "\"}";
        }

        /// <summary>
        /// Builds one connection entry; upload and download are running totals for that connection
        /// id.
        /// </summary>
        private static string Conn(string id, string host, string ip, long up, long down)
        {
            return "{\"id\":\"" + id + "\",\"metadata\":{\"network\":\"tcp\",\"host\":\"" + host + "\",\"destinationIP\":\"" + ip +
                   "\"},\"chains\":[\"MainProxy\"],\"upload\":" + up + ",\"download\":" + down + "}";
        }

        private static int Pending(string message)
        {
            // The pending queue is shared with the uploader, so it is read under the same lock.
            lock (Service.LogUploadLock) return Service.PendingLogs.Count(l => l.Message == message);
        }

        private static void Fresh()
        {
            Service.DisableLogUpload();
            Service.SetLogStatisticsEnabled(true);
            Service.ResetLogStatistics();
        }

        [Fact]
        public void CoreReportsGiveCountsSharesAndTopTargets()
        {
            Fresh();
            Service.SelectVPN = new VPNClass { Of_IfChain = true, Of_server = "203.0.113.10" };
            string[] lines =
            {
                // sing-box：MainProxy 经前置 PoProxy 的代理链，前置一跳不是独立连接
                Line("info", "[1 0ms] outbound/socks[MainProxy]: outbound connection to teams.microsoft.com:443"),
                Line("info", "[1 0ms] outbound/socks[PoProxy]: outbound connection to 203.0.113.10:1081"),
                Line("info", "[2 0ms] outbound/direct[direct]: outbound packet connection to 1.1.1.1:53"),
                Line("info", "[2 0ms] inbound/mixed[mixed-in]: inbound connection to 1.1.1.1:53"),
                // mihomo
                Line("info", "[TCP] 127.0.0.1:50001(teams.exe) --> teams.microsoft.com:443 match DomainSuffix(microsoft.com) using MainProxy[PoProxy]"),
                Line("info", "[UDP] 127.0.0.1:50002 --> 198.51.100.7:3478 match Match using PoProxy"),
                Line("info", "[TCP] 127.0.0.1:50003 --> ads.example.com:443 match DomainSuffix(ads.example.com) using REJECT"),
                Line("error", "[3 5s] outbound/socks[MainProxy]: dial tcp 203.0.113.10:1081: i/o timeout"),
            };
            foreach (string line in lines) Service.HandleCoreLogLine(line);
            Service.HandleCoreConnections("{\"connections\":[" + Conn("c1", "teams.microsoft.com", "52.112.0.1", 100, 900) + "," +
                                          Conn("c2", "", "1.1.1.1", 50, 50) + "]}");
            // 第二次快照：c1 只累加增量，c2 已关闭
            Service.HandleCoreConnections("{\"connections\":[" + Conn("c1", "teams.microsoft.com", "52.112.0.1", 200, 1800) + "]}");

            LogStatistics s = Service.GetLogStatistics();
            // The five connection lines split 3 TCP and 2 UDP: two MainProxy lines to Teams, one
            // REJECT, one direct DNS packet and one PoProxy UDP line. The total of 6 matches those
            // five plus the single error line.
            Assert.Equal(new long[] { 3, 2, 2, 1, 1, 1, 1, 6 },
                new[] { s.TcpCount, s.UdpCount, s.SaasCount, s.PopCount, s.DirectCount, s.RejectCount, s.ErrorCount, s.TotalCount });
            // 3 TCP out of 5 connections gives 60 percent, and 2 out of 5 gives 40.
            Assert.Equal(60.0, s.GetTcpPercent(), 3);
            Assert.Equal(40.0, s.GetUdpPercent(), 3);
            Assert.Equal(new[] { "teams.microsoft.com:2", "1.1.1.1:1" }, s.GetTopTargets(2).Select(kv => kv.Key + ":" + kv.Value));
            // c1's totals reach 200 + 1800 = 2000 in the second snapshot, and its bytes stay at
            // 2000 rather than 1000 + 2000. c2 keeps the 50 + 50 = 100 from the first snapshot.
            Assert.Equal(new[] { "teams.microsoft.com:2000", "1.1.1.1:100" }, s.GetTopTargetsByBytes(10).Select(kv => kv.Key + ":" + kv.Value));
            Assert.Contains("i/o timeout", Service.AccumulatedDebugLogs.ToString());
        }

        [Fact]
        public void DisabledStatisticsCountNothing()
        {
            Fresh();
            Service.SetLogStatisticsEnabled(false);
            Service.HandleCoreLogLine(Line("error", "[TCP] 127.0.0.1:1 --> a.example.com:443 match Match using MainProxy"));
            Service.HandleCoreConnections("{\"connections\":[" + Conn("d1", "a.example.com", "192.0.2.1", 10, 10) + "]}");
            // Statistics are switched back on before reading, so the zeros show that nothing was
            // recorded while they were off.
            Service.SetLogStatisticsEnabled(true);

            LogStatistics s = Service.GetLogStatistics();
            Assert.Equal(0, s.TotalCount + s.TcpCount + s.SaasCount + s.ErrorCount);
            Assert.Empty(s.GetTopTargetsByBytes(10));
        }

        [Fact]
        public void ResetClearsAndNotifies()
        {
            Fresh();
            Service.HandleCoreLogLine(Line("info", "[UDP] 127.0.0.1:1 --> b.example.com:53 match Match using DIRECT"));
            Assert.Equal(1, Service.GetLogStatistics().UdpCount);
            int raised = 0;
            EventHandler count = (o, e) => raised++;
            Service.LogStatisticsUpdated += count;
            Service.ResetLogStatistics();
            Service.LogStatisticsUpdated -= count;

            LogStatistics s = Service.GetLogStatistics();
            // Exactly one update event must be raised by a single reset.
            Assert.Equal(1, raised);
            Assert.Equal(0, s.UdpCount + s.DirectCount + s.TotalCount);
            Assert.Empty(s.GetTopTargets(10));
        }

        [Fact]
        public void QueuedLogsReachThePortalOnce()
        {
            fixture.SignIn("13800000001");
            Fresh();
            Service.EnableLogUpload();
            string payload = "upload-once-" + Guid.NewGuid();
            Service.HandleCoreLogLine(Line("info", payload));
            try
            {
                // The first upload sends the queued line, and the second finds nothing left. Both
                // are needed to show the line goes out once.
                Assert.StartsWith("日志上报完成: 成功 1 条", Wait.For(a => Service.UploadPendingLogs(a)).Message);
                Assert.Equal("无待上报日志", Wait.For(a => Service.UploadPendingLogs(a)).Message);
            }
            finally
            {
                Service.DisableLogUpload();
            }
            var got = fixture.Portal.ReceivedLogs.Where(l => (string)l["message"] == payload).ToList();
            Assert.Single(got);
            // Account 13800000001 signed in at the start, and the portal is expected to record its
            // uid as 1001.
            Assert.Equal("1001", (string)got[0]["uid"]);
            Assert.Equal("INFO", (string)got[0]["level"]);
            Assert.Equal(32, ((string)got[0]["hash"]).Length);
        }

        [Fact]
        public void UnreachablePortalRetriesOnceThenCountsTheLogAsDone()
        {
            fixture.SignIn("13800000001");
            Fresh();
            string portal = Service.portal_offical;
            Service.portal_offical = "http://127.0.0.1:1/";
            Service.EnableLogUpload();
            string payload = "unreachable-" + Guid.NewGuid();
            // Queues directly, without going through a core log line.
            Service.AddLogToUploadQueue("ERROR", payload);
            try
            {
                MsgBase first = Wait.For(a => Service.UploadPendingLogs(a));
                Assert.Equal(MsgState.Error, first.State);
                Assert.Equal("日志上报完成: 成功 0 条, 视为成功 0 条, 失败 1 条", first.Message);
                Assert.Equal(1, Pending(payload));

                // 退避期内不重发；退避过后重试一次，再失败即视为完成
                Assert.Equal("所有日志都在退避期内或已达到最大重试次数", Wait.For(a => Service.UploadPendingLogs(a)).Message);
                // Moves the last retry five minutes into the past so that the next upload is
                // outside the backoff window.
                lock (Service.LogUploadLock) Service.PendingLogs.Single(l => l.Message == payload).LastRetryTime = DateTime.Now.AddMinutes(-5);
                MsgBase second = Wait.For(a => Service.UploadPendingLogs(a));
                Assert.Equal(MsgState.Susuccess, second.State);
                // The second failure counts the log as done and removes it, so Pending falls to 0.
                Assert.Equal("日志上报完成: 成功 0 条, 视为成功 1 条, 失败 0 条", second.Message);
                Assert.Equal(0, Pending(payload));
            }
            finally
            {
                Service.portal_offical = portal;
                Service.DisableLogUpload();
            }
        }

        [Fact]
        public void NothingIsQueuedWhileUploadIsOff()
        {
            Fresh();
            string payload = "upload-off-" + Guid.NewGuid();
            Service.HandleCoreLogLine(Line("info", payload));
            // With upload off the line is not queued, but it still goes into the debug log.
            Assert.Equal(0, Pending(payload));
            Assert.Contains(payload, Service.AccumulatedDebugLogs.ToString());
        }

        [Fact]
        public void MonitoringReadsTheCoreUntilStopped()
        {
            fixture.SignIn("13800000001");
            Fresh();
            Service.UseSingBox = true;
            string payload = "[9 0ms] outbound/socks[MainProxy]: outbound connection to monitor-" + Guid.NewGuid() + ".example.com:443";
            int port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            int polls = 0;
            var end = new CancellationTokenSource();
            // 内核控制接口的替身：/logs 写一行后保持连接，/connections 每次给同一快照
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); } catch { return; }
                    _ = Task.Run(async () =>
                    {
                        // Requests without the expected bearer header get 401 and an empty body.
                        bool auth = ctx.Request.Headers["Authorization"] == "Bearer <clash-secret>";
                        ctx.Response.StatusCode = auth ? 200 : 401;
                        string body = ctx.Request.Url.AbsolutePath == "/logs" ? Line("info", payload) + "\n"
                            : "{\"connections\":[" + Conn("m1", "monitor.example.com", "192.0.2.9", 1000, 2000) + "]}";
                        // Counts /connections requests, so the test can tell whether polling goes
                        // on after stop.
                        if (ctx.Request.Url.AbsolutePath == "/connections") Interlocked.Increment(ref polls);
                        byte[] bytes = Encoding.UTF8.GetBytes(auth ? body : "");
                        try
                        {
                            await ctx.Response.OutputStream.WriteAsync(bytes);
                            await ctx.Response.OutputStream.FlushAsync();
                            // Holds the /logs response open until end is cancelled, like a
                            // streaming log endpoint.
                            if (ctx.Request.Url.AbsolutePath == "/logs") await Task.Delay(Timeout.Infinite, end.Token);
                            ctx.Response.Close();
                        }
                        catch { }
                    });
                }
            });
            string controller = Service.CoreControllerAddress;
            Service.CoreControllerAddress = "127.0.0.1:" + port;
            try
            {
                Service.StartDebugRealTimeMonitoring();
                // A second start call is made, and the counts below must still be 1, so a repeated
                // start must not add a second reader.
                Service.StartDebugRealTimeMonitoring();
                Wait.Until(() => Service.GetLogStatistics().GetTopTargetsByBytes(1).Count == 1 && Pending(payload) == 1);
                // The extra pause gives any duplicate reader time to show up in the counts.
                Thread.Sleep(300);
                LogStatistics s = Service.GetLogStatistics();
                Assert.Equal(1, s.TcpCount);
                Assert.Equal(1, s.SaasCount);
                // 1000 up plus 2000 down from snapshot m1.
                Assert.Equal(3000, s.TargetBytes["monitor.example.com"]);

                // 停止后不再读取
                Service.StopDebugRealTimeMonitoring();
                int after = polls;
                // 2.5 seconds with no new /connections request shows that polling ended.
                Thread.Sleep(2500);
                Assert.Equal(after, polls);
            }
            finally
            {
                // Stopping again covers the case where an assertion failed before the stop above.
                // Cancelling end releases any held /logs response before the listener closes.
                Service.StopDebugRealTimeMonitoring();
                Service.CoreControllerAddress = controller;
                end.Cancel();
                listener.Close();
            }
        }
    }
}
