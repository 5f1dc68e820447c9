using System;
using BRINEZA;

namespace ProcessReport
{
    /// <summary>
    /// Processes one report with one settings document, as a caller of the library does.
    /// Arguments: settings document, source report, output report.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: ProcessReport <settings.xml> <report.xml> <output.xml>");
                return 2;
            }
            try
            {
                HPRProcessor processor = new HPRProcessor();
                processor.onProgressEvent += (sender, e) => Console.WriteLine(e.Value + "% " + e.Text);
                processor.ProcessAndCreateFile(args[0], args[1], args[2]);
                Console.WriteLine(processor.LastProcessMessage);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
