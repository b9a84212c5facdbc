// Stands in for the filter wheel device: attaches a simulated wheel, runs COMMAND, exits with its code.
using System;
using System.Diagnostics;
using System.Linq;

namespace Jalrobex.FilterWheels.IFW.Simulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: WheelSimulator NAME MODEL ID FIRMWARE COMMAND...");
                return 2;
            }
            using (new WheelSimulator(args[0], Enum.Parse<IFW_Model>(args[1]), args[2][0], args[3]))
            using (Process command = Process.Start(args[4], args.Skip(5)))
            {
                command.WaitForExit();
                return command.ExitCode;
            }
        }
    }
}
