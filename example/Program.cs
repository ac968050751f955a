// The host's start: a thin loop around Host, reading standard input on a background thread.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host.RealTime = true;
            Host.Boot(args.Length > 0 ? args[0] : null);
            ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
            bool ended = false;
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) lines.Enqueue(line);
                ended = true;
            }) { IsBackground = true };
            reader.Start();
            // Lines are applied on the frame thread, one a frame, as if typed.
            while (!Host.QuitRequested)
            {
                bool wasEnded = ended;
                if (lines.TryDequeue(out string line)) Host.RunLine(line);
                else if (wasEnded) break;
                if (!Host.QuitRequested) Host.Frame();
            }
            return 0;
        }
    }
}
