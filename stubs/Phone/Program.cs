// The phone as a console program: `dotnet run --project stubs/Phone -- --data DIR`, one command a line on standard input.
using System;
using System.IO;

namespace Phone
{
    static class Program
    {
        static int Main(string[] args)
        {
            string data = null;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--data")
                    data = args[i + 1];
            if (data == null)
            {
                Console.Error.WriteLine("usage: Phone --data DIR");
                return 2;
            }
            using var phone = new PhoneDevice(data);
            Console.WriteLine("Phone: app storage " + Path.GetFullPath(data) + ". Commands, one a line: screen, tap, type, answer, day, map, back, "
                + "network, wifi, gps, camera, permission, notifications, notification, alarms, fire, boot, launch, quit.");
            // A real phone starts no app on its own, but this console phone launches the app once
            // before reading any command.
            Console.Write(phone.Command("launch"));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                if (Console.IsInputRedirected)
                    Console.WriteLine("> " + line);
                Console.Write(phone.Command(line));
                if (line.Trim() == "quit")
                    break;
            }
            return 0;
        }
    }
}
