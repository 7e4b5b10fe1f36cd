using System;
using System.IO.Ports;
using LanlaTro;

namespace LanlaTroExample
{
    // Connects to one serial port, prints what arrives and sends each line read from standard input.
    // Usage: dotnet run --project 003_LanlaTro/example -- <port> [baud]
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: <port> [baud]");
                return 1;
            }

            int baudRate = args.Length > 1 ? int.Parse(args[1]) : 9600;
            var serial = new SerialCommunication();
            if (!serial.Connect(args[0], baudRate, 8, Parity.None, StopBits.One))
            {
                Console.WriteLine("Could not open port " + args[0] + ".");
                return 1;
            }

            serial.NewRawDataReceived += (sender, e) => Console.Write(System.Text.Encoding.ASCII.GetString(e.RawData));

            string line;
            while ((line = Console.ReadLine()) != null)
                serial.Send(line + "\n");

            Console.WriteLine();
            Console.WriteLine("Buffer: " + serial.DisplayBufferASCII());
            serial.Port.Close();
            return 0;
        }
    }
}
