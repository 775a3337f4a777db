using System;
using System.Collections;

// Starts the DICOM receiver: PORT AE DIR; prints what it hands over until Enter or end of input.
class Program
{
    /// <summary>
    /// Throws when fewer than three arguments are given or the port is not a number.
    /// </summary>
    static void Main(string[] args)
    {
        var server = new Dicom.Server();
        // A null sender marks the end of the ticks.
        server.ReceiveImage += (sender, e) => Console.WriteLine("ReceiveImage " + (sender ?? "null"));
        server.UpdateMeasurementsValues += measurements =>
        {
            foreach (Hashtable m in measurements.Values)
                Console.WriteLine("measurement " + m["name"] + " = " + m["value"] + " " + m["unit"]);
        };
        server.ServerListen(int.Parse(args[0]), args[1], args[2]);
        Console.WriteLine("isListing " + server.isListing());
        Console.ReadLine();
        server.Stop();
    }
}
