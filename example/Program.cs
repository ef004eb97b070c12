using System;
using MercatorUi;

/// <summary>Does the host's part: hands the plug-in its database and language, then starts it.</summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Globals.RepData = Environment.GetEnvironmentVariable("MERCATOR_REPDATA") ?? "Data Source=127.0.0.1,1433;User ID=sa;Password=sa;Encrypt=false";
        Globals.Langue = args.Length > 1 ? args[1] : "F";
        new MercatorCarpass.BrowseTb().show(args.Length > 0 ? short.Parse(args[0]) : (short)0);
    }
}
