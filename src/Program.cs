using System;
using System.IO;
using ReaderUtils;

namespace StatsBoxscores
{
    static class Program
    {
        /// <summary>
        /// Loads the settings and runs one import for the hub id in the first argument, or for
        /// the leagues with no hub when there is none.
        /// </summary>
        internal static void Main(string[] args)
        {
            Globals.Load(Path.Combine(AppContext.BaseDirectory, "settings.xml"));

            int? hubID = null;
            if (args.Length > 0)
                hubID = int.Parse(args[0]);

            new Datafeed().ReadFeed(hubID);
        }
    }
}
