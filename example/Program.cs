using System;
using System.IO;

namespace Example
{
    /// <summary>Runs the scenario file named on the command line, one command a line.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FILE");
                return 2;
            }
            Host host = new Host();
            foreach (string line in File.ReadAllLines(args[0]))
            {
                if (line.Split('#')[0].Trim().Length > 0) Console.WriteLine("> " + line.Trim());
                host.Run(line);
            }
            return 0;
        }
    }
}
