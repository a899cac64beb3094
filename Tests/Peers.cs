using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BelbeRa;
using Xunit;

// The relay stand-in on its own port, restartable by the reconnect tests.
public sealed class Relay : IDisposable
{
    Process node;
    public Relay() { Wire.Relay = "ws://127.0.0.1:8799"; Start(); }

    public static string Stubs()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
        return Path.Combine(root, "stubs");
    }

    public void Start()
    {
        var info = new ProcessStartInfo("node", Path.Combine(Stubs(), "relay", "relay.js")) { UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["PORT"] = "8799";
        node = Process.Start(info);
        node.StandardOutput.ReadLine();
    }

    public void Stop() { node.Kill(); node.WaitForExit(); }
    public void Dispose() { Stop(); }
}

// One SupportEngine as the program runs it, with its events and its answer to the customer's question.
public sealed class Peer : IDisposable
{
    public readonly SupportEngine Engine = new SupportEngine(new DeviceConfig("test-" + Guid.NewGuid().ToString("N").Substring(0, 12)));
    public readonly BlockingCollection<KeyValuePair<string, Dictionary<string, object>>> Events = new BlockingCollection<KeyValuePair<string, Dictionary<string, object>>>();
    public bool Answer = true;

    public Peer()
    {
        Engine.Changed += (kind, m) => Events.Add(new KeyValuePair<string, Dictionary<string, object>>(kind, m));
        Engine.Ask = question => Answer;
        for (int i = 0; i < 100 && !Engine.Online; i++) Thread.Sleep(100);
        Assert.True(Engine.Online);
    }

    public Dictionary<string, object> Wait(string kind, Func<Dictionary<string, object>, bool> match = null)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        KeyValuePair<string, Dictionary<string, object>> item;
        while (Events.TryTake(out item, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
            if (item.Key == kind && (match == null || match(item.Value))) return item.Value;
        throw new TimeoutException("no " + kind);
    }

    public static void Pair(Peer technician, Peer customer) { technician.Engine.Connect(customer.Engine.Config.Id, customer.Engine.Password).Wait(); customer.Wait("session"); }

    public void Dispose() { Engine.Dispose(); }
}
