// Shared by the HTTP stand-ins in stubs/ (PricingService, ReportServer, CrmServer), compiled into each
// as a linked file: listens on 127.0.0.1 at the given port and hands each request to the stand-in's
// handler on a pool thread, until the listener is closed.
using System;
using System.Net;
using System.Threading;

internal static class StandInListener
{
    public static HttpListener Start(int port, Action<HttpListenerContext> handle)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => handle(context));
            }
        }) { IsBackground = true }.Start();
        return listener;
    }
}
