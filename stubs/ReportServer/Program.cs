// Stand-in for the feedback server that receives the uninstall report: it listens on the prefix
// given as its argument (for example http://127.0.0.1:8765/), prints each request's path and its
// decoded form values to standard output, and answers 200 until it is stopped.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Web;

namespace ReportServer
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                NameValueCollection values = HttpUtility.ParseQueryString(body);
                foreach (string name in values.AllKeys)
                {
                    Console.WriteLine(name + "=" + values[name]);
                }
                Console.Out.Flush();
                context.Response.StatusCode = 200;
                using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                {
                    writer.Write("OK");
                }
            }
        }
    }
}
