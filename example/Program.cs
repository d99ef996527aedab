// A web app's part: Example NAME INTERVAL_MS SECONDS [LOG_FILE]
using System;
using System.Threading;
using Taldavio.Web.Timer;

// Logging runs only when a fourth argument names its file.
if (args.Length > 3)
    IISTimer.StartLogging(args[3]);
Exception cause;
IISTimer.SetTimer(args[0], Int64.Parse(args[1]), Print, out cause);
IISTimer.SetStopper(args[0] + "Stopper", Int64.Parse(args[1]), Print, out cause);
// Keeps the process alive for SECONDS seconds while Print fires on other threads; for example, 30
// gives a 30000 ms sleep.
Thread.Sleep(Int32.Parse(args[2]) * 1000);
Console.WriteLine("Exists(" + args[0] + "): " + IISTimer.Exists(args[0]));
Console.WriteLine("RemoveTimer(" + args[0] + "): " + IISTimer.RemoveTimer(args[0]));
IISTimer.StopLogging();

static void Print(DateTime time, String TimerName, IISTimer timer)
{
    Console.WriteLine(time.ToString("HH:mm:ss.fff") + " " + TimerName);
}
