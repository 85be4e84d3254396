using System;
using System.Xml.Linq;

namespace ReaderUtils
{
    /// <summary>
    /// The program's settings, loaded from settings.xml by Load.
    /// </summary>
    public static class Globals
    {
        public static string dataDir;

        public static string FtpUrl;
        public static string FtpUserid;
        public static string FtpPassword;
        public static string FtpDir;

        public static string MySQLServer;
        public static string MySQLUserid;
        public static string MySQLPassword;
        public static string MySQLdb;
        public static int MySQLPort;

        /// <summary>
        /// Only the time of day of these two is read.
        /// </summary>
        public static DateTime onairTime;
        public static DateTime expiryTime;

        /// <summary>
        /// Reads each setting from the element of the same name under the file's root.
        /// </summary>
        public static void Load(string path)
        {
            XElement settings = XDocument.Load(path).Root;

            dataDir = (string)settings.Element("dataDir");
            FtpUrl = (string)settings.Element("FtpUrl");
            FtpUserid = (string)settings.Element("FtpUserid");
            FtpPassword = (string)settings.Element("FtpPassword");
            FtpDir = (string)settings.Element("FtpDir");
            MySQLServer = (string)settings.Element("MySQLServer");
            MySQLUserid = (string)settings.Element("MySQLUserid");
            MySQLPassword = (string)settings.Element("MySQLPassword");
            MySQLdb = (string)settings.Element("MySQLdb");
            MySQLPort = (int)settings.Element("MySQLPort");
            onairTime = DateTime.Parse((string)settings.Element("onairTime"));
            expiryTime = DateTime.Parse((string)settings.Element("expiryTime"));
        }
    }
}
