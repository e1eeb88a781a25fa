// Example of VideoComparerCore.dll: what the desktop program does up to the licence check.
using System;
using System.Collections.Generic;
using VideoComparerCore;

class Program
{
    static int Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : Environment.CurrentDirectory;
        using (VcProcess process = new VcProcess())
        {
            Console.WriteLine("IsMasterValid: {0}", process.IsMasterValid);
            Console.WriteLine("ListDefaultVideoExtension: {0}", string.Join(" ", process.ListDefaultVideoExtension));
            // Run refuses to start while DateInstall is unset, so it is set first.
            process.DateInstall = DateTime.Now;
            // The folders to scan go in the list; the result tells whether a scan actually began.
            bool started = process.Run(null, new List<string> { folder });
            Console.WriteLine(started ? "Run started a scan of {0}" : "Run refused a scan of {0}: the licence check refused it", folder);
        }
        return 0;
    }
}
