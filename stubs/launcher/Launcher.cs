/*
 * Stand-in for the game launcher, which cannot be had here. Started, it listens on the named pipe
 * GarnoRoPipe (the one launcherUpdate's PipeMessagesClientClass writes to), appends "started" to
 * launcher.log beside itself, then appends the first message it gets to that log and exits.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace launcher
{
    static class Launcher
    {
        static void Main()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("GarnoRoPipe", PipeDirection.In))
            {
                File.AppendAllText(log, "started\n");
                pipe.WaitForConnection();
                File.AppendAllText(log, new StreamReader(pipe, Encoding.UTF8).ReadToEnd() + "\n");
            }
        }
    }
}
