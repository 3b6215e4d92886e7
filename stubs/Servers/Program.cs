// Stand-ins for the maker's servers, which can't be had here (not the maker's code), on 127.0.0.1:
//   licence PORT       the licence server: answers every check with a refusal, {"status":"invalid","days":0}
//   update PORT FILE   the update server: serves the version JSON ({"version":..,"url":..}) read from FILE
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public sealed class StubServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly string Url;

    public StubServer(int port, Func<string> answer)
    {
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                byte[] body = Encoding.UTF8.GetBytes(answer());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public static StubServer Licence(int port) => new StubServer(port, () => "{\"status\":\"invalid\",\"days\":0}");
    public static StubServer Update(int port, string file) => new StubServer(port, () => File.ReadAllText(file));

    public void Dispose() => listener.Close();

    public static void Main(string[] args)
    {
        using StubServer server = args[0] == "licence" ? Licence(int.Parse(args[1])) : Update(int.Parse(args[1]), args[2]);
        Console.WriteLine(args[0] + " stand-in listening on " + server.Url);
        Thread.Sleep(Timeout.Infinite);
    }
}
