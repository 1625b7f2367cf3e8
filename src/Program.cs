/*
 * Runs a blocking HTTP listener that answers each request with an HTML page. The page greets the
 * optional "name" query value, lists the request headers, then streams five numbered items at 200
 * ms intervals. Requests are served one at a time on the main thread. An error in one request is
 * logged and the loop moves on, while an error starting the listener is logged and the program
 * waits for a key.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;

namespace SendImageBytes
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                using (var webServer = new HttpListener())
                {
                    webServer.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
                    // The "+" host matches any host name on the given port, and the video.cgi
                    // prefixes send that path to this same loop, so every request gets the same
                    // page.
                    webServer.Prefixes.Add("http://+/");
                    webServer.Prefixes.Add("http://+:8080/");
                    webServer.Prefixes.Add("http://+/video.cgi/");
                    webServer.Prefixes.Add("http://+:8080/video.cgi/");

                    webServer.Start();
                    Console.WriteLine("WebServer Start Successed.......");

                    while (true)
                    {
                        try
                        {
                            // GetContext blocks until a request arrives, so a second client waits
                            // until this response is closed.
                            HttpListenerContext context = webServer.GetContext();
                            context.Response.StatusCode = 200;

                            string name = context.Request.QueryString["name"];
                            if (name != null)
                            {
                                Console.WriteLine(name);
                            }

                            using (StreamWriter sw = new StreamWriter(context.Response.OutputStream))
                            {
                                Console.WriteLine("hello");
                                sw.WriteLine("<html><head><title>The WebServer Test</title></head><body>");
                                // A missing name is formatted as an empty value, giving just
                                // "hello".
                                sw.WriteLine("<div style=\"height:20px;color:blue;text-align:center;\"><p> hello {0}</p></div>", WebUtility.HtmlEncode(name));
                                sw.WriteLine("<ul>");
                                foreach (string key in context.Request.Headers.Keys)
                                {
                                    sw.WriteLine("<li><b>{0}:</b>{1}</li>", WebUtility.HtmlEncode(key), WebUtility.HtmlEncode(context.Request.Headers[key]));
                                    sw.Flush();
                                }

                                for (int i = 0; i < 5; i++)
                                {
                                    sw.WriteLine("<li><b>{0}:</b>{1}</li>", i, i);
                                    Console.WriteLine("<li><b>{0}:</b>{1}</li>", i, i);
                                    // Flushing after each item pushes partial output to the
                                    // client, so the five items appear over about one second.
                                    sw.Flush();
                                    Thread.Sleep(200); 
                                }
                                sw.WriteLine("</ul>");
                                sw.WriteLine("</body></html>");
                                sw.Close();
                                context.Response.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Per-request failures, such as a client disconnecting mid-stream, are
                            // logged without stopping the server.
                            Console.WriteLine(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            // Reached only after the outer handler logs a failure, since the request loop never
            // exits.
            Console.ReadKey();
        }
    }
}
