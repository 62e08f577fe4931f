// The device host (stand-in for an Android phone): `dotnet run --project stubs/AndroidHost [-- --data DIR] [--beta]` starts the
// Android head as the launcher does (see Phone.cs, Device.cs), prints the screen, then reads one command a line from
// standard input and prints the screen after each. DIR is the app's personal folder (default: managerapp-phone in the
// temp folder); the app's log goes to DIR/log.txt. --beta: the head as its beta build (as -p:DefineConstants=BETA).
using System;
using System.IO;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = Path.Combine(Path.GetTempPath(), "managerapp-phone");
            bool beta = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--beta") beta = true;
                else { Console.Error.WriteLine("usage: AndroidHost [--data DIR] [--beta]"); return 2; }
            }
            var screen = Console.Out;
            using (var phone = new Phone(data, beta))
            {
                try { screen.WriteLine(phone.Start()); }
                catch (Exception e) { screen.WriteLine("! the app did not start: " + e.Message + " (see " + phone.LogFile + ")"); return 1; }
                string line;
                while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim() == "") continue;
                    if (Console.IsInputRedirected) screen.WriteLine("> " + line.Trim());
                    screen.WriteLine(phone.Execute(line));
                }
            }
            return 0;
        }
    }
}
