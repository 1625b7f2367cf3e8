/*
 * Runs the built program as a child process and checks its HTTP replies and console log. Through
 * xUnit's class fixture, one Server instance starts the program before the tests and is shared by
 * all of them. Its stdout collects in a locked buffer that WaitFor polls. Dispose kills the
 * process after the tests finish.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SendImageBytes.Tests
{
    // Starts the built program once, as a user does, and keeps its console output.
    public class Server : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Server()
        {
            process = new Process();
            process.StartInfo = new ProcessStartInfo("dotnet", "SendImageBytes.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // The handler runs on another thread, so the lock keeps appends from racing with reads
            // through Output.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            // Must follow Start; no output events are raised until this is called.
            process.BeginOutputReadLine();
            // On timeout, the assertion message is the output captured so far.
            Assert.True(WaitFor("WebServer Start Successed......."), Output);
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public bool WaitFor(string text)
        {
            // Polls at most 100 times, 100 ms apart, about ten seconds. The final check still
            // catches text that arrived after the last sleep.
            for (int i = 0; i < 100 && !Output.Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            return Output.Contains(text);
        }

        public void Dispose()
        {
            // Passing true also kills child processes.
            process.Kill(true);
            process.Dispose();
        }
    }

    public class ProgramTests : IClassFixture<Server>
    {
        readonly Server server;
        readonly HttpClient client = new HttpClient();

        public ProgramTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public async Task ServesTheGreetingPageOnBothPorts()
        {
            var message = new HttpRequestMessage(HttpMethod.Get, "http://localhost:8080/?name=" + WebUtility.UrlEncode("<b>Bob</b>"));
            message.Headers.Add("X-Test", "a<b");
            HttpResponseMessage response = await client.SendAsync(message);
            string body = await response.Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<title>The WebServer Test</title>", body);
            Assert.Contains("hello &lt;b&gt;Bob&lt;/b&gt;", body);
            Assert.Contains("<li><b>X-Test:</b>a&lt;b</li>", body);
            Assert.Contains("<li><b>4:</b>4</li>", body);
            Assert.EndsWith("</html>", body.TrimEnd());
            Assert.True(server.WaitFor("<b>Bob</b>"), server.Output);

            Assert.Contains("<p> hello Ann</p>", await client.GetStringAsync("http://localhost/video.cgi?name=Ann"));
        }

        [Fact]
        public async Task GreetsPlainHelloWithoutAName()
        {
            Assert.Contains("<p> hello </p>", await client.GetStringAsync("http://localhost:8080/"));
        }

        [Fact]
        public async Task KeepsServingAfterAClientHangsUp()
        {
            using (var socket = new TcpClient("localhost", 8080))
            {
                NetworkStream stream = socket.GetStream();
                byte[] get = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n");
                stream.Write(get, 0, get.Length);
                // The socket closes after reading only 16 bytes, dropping the rest of the reply.
                // The test then expects a later request to still get a full page, and the log to
                // record the exception.
                stream.ReadExactly(new byte[16]);
            }

            Assert.EndsWith("</html>", (await client.GetStringAsync("http://localhost:8080/")).TrimEnd());
            Assert.True(server.WaitFor("HttpListenerException"), server.Output);
        }
    }
}
