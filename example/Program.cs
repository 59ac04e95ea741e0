using System;
using System.Threading;
using Peaksimple;

// Runs channel 1 of the data system on this machine for about a second and prints what it read.
class Program
{
    static int Main(string[] args)
    {
        PeaksimpleConnector connector = new PeaksimpleConnector();
        try
        {
            connector.Connect();
            connector.TestCall();
            Console.WriteLine("LoadControlFile: " + connector.LoadControlFile(args[0]));
            connector.SetRunning(1, true);
            Thread.Sleep(1000);
            Console.WriteLine("IsRunning: " + connector.IsRunning(1));
            Console.WriteLine("IsDataAvailable: " + connector.IsDataAvailable(1));
            int[] values;
            connector.ReadData(1, out values);
            Console.WriteLine("ReadData: " + string.Join(" ", values));
            connector.SetRunning(1, false);
            connector.Disconnect();
            return 0;
        }
        catch (ConnectionException ex)
        {
            Console.WriteLine(ex.GetType().Name);
            return 1;
        }
    }
}
