/*
 * Pulls today's NHL and NBA schedules from an FTP server and writes each new game into a MySQL
 * score table, together with a set of default score_tag rows. ReadFeed drives the run: it
 * configures and opens both connections, loads lookup maps from the league and team tables, and
 * fixes the on-air and expiry stamps. Then, for each sport, it downloads the regular schedule XML
 * and, when that has no games for today, the preseason one. Every matching game becomes a Game
 * passed to AddGame, which resolves league and team IDs through those maps, skips games already
 * stored and inserts the rows. The FTP client, the database command, the two maps and the stamps
 * are shared instance state, so AddGame depends on ReadFeed having done its setup first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BLSoft;
using ReaderUtils;
using MySql.Data.MySqlClient;
using EnterpriseDT.Net.Ftp;
using System.Xml.Linq;

namespace StatsBoxscores
{
    /// <summary>
    /// Keeps the FTP client, the database connection, one reused command and the lookup maps as
    /// fields, so every step of a run works on the same objects.
    /// </summary>
    class Datafeed
    {
        /// <summary>
        /// Key, value and type for one score_tag row: AddGame writes k, v and t to the key, value
        /// and type columns, and t defaults to "text".
        /// </summary>
        public class DTag
        {
            /// <summary>
            /// Set only by the (id, k, v) constructor; AddGame builds its tags with the other
            /// constructor, so there it stays 0 and each row's scoreID comes from the score insert
            /// instead.
            /// </summary>
            public int id;
            public string k = string.Empty;
            public string v = string.Empty;
            public string t = "text";

            /// <summary>
            /// Used for AddGame's default tags, where the type argument is "text", "date" or
            /// "number".
            /// </summary>
            public DTag(string k, string v, string t = "text")
            {
                this.k = k;
                this.v = v;
                this.t = t;
            }

            /// <summary>
            /// Leaves t at its field default of "text".
            /// </summary>
            public DTag(int id, string k, string v)
            {
                this.id = id;
                this.k = k;
                this.v = v;
            }
        }

        /// <summary>
        /// Formats the gamestartPT tag value; the stamps built in ReadFeed use the same field order
        /// but are assembled with string.Format.
        /// </summary>
        private const string MYSQL_DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Created once per instance and reconfigured by FTPInit on each run; the Timeout set in
        /// the constructor carries across runs because FTPInit does not change it.
        /// </summary>
        private FTPConnection m_ftp;

        private MySqlConnection m_dbConn;
        /// <summary>
        /// One command object serves every query and insert: each use overwrites CommandText, and
        /// the inserts clear Parameters before adding their own.
        /// </summary>
        private MySqlCommand m_dbCommand;

        /// <summary>
        /// Both stamps are text in year-month-day hour:minute:second form, written by ReadFeed
        /// before any game is added and copied into every score row of that run.
        /// </summary>
        private string expiry;
        private string onairtime;

        string downloadDir = Globals.dataDir + "\\ftp\\";
        /// <summary>
        /// Maps league.datafeedChar to league.ID; AddGame looks leagues up by Game.leagueName, so
        /// the column must hold values such as NHL and NBA for games to be stored.
        /// </summary>
        Dictionary<string, int> m_leagueIDs = new Dictionary<string, int>();
        /// <summary>
        /// Maps team.datafeedChar to team.ID; AddGame's key is the league name followed by the
        /// feed's numeric team id, e.g. league NHL and team id 12 give NHL12.
        /// </summary>
        Dictionary<string, int> m_teamIDs = new Dictionary<string, int>();

        /// <summary>
        /// Creates placeholder objects only; DBInit later replaces m_dbConn with a configured
        /// connection, so nothing here connects to anything.
        /// </summary>
        public Datafeed()
        {
            m_dbConn = new MySqlConnection();
            m_dbCommand = new MySqlCommand();
            m_dbCommand.CommandType = System.Data.CommandType.Text;

            m_ftp = new FTPConnection();

            m_ftp.Timeout = 30000;

            // Makes sure the ftp folder under Globals.dataDir exists; this is the same path that
            // downloadDir names.
            if (!Directory.Exists(Globals.dataDir + "\\ftp"))
                Directory.CreateDirectory(Globals.dataDir + "\\ftp");
        }
        

        /// <summary>
        /// Runs one full import. A null hubID loads leagues and teams whose league has no hub, and
        /// a value loads that hub's. The steps run in a fixed order because each depends on the one
        /// before: connect, load maps, set stamps, then walk the nhl and nba folders. If the FTP
        /// connection fails nothing else runs; if the database fails, FTP is closed before
        /// returning.
        /// </summary>
        public void ReadFeed(int? hubID)
        {
            FTPInit();
            DBInit();

            if (!FTPConnect())
            {
                return;
            }
            
            if (!DBConnect())
            {
                FTPDisconnect();
                return;
            }

            ErrorLog.Log("Connected to both FTP and DB");
            try
            {
                // Cleared so that a later run with a different hubID keeps no IDs from the
                // previous one.
                m_leagueIDs.Clear();
                // The no-hub branch also requires datafeedChar to be set; the hub branch selects
                // every league of that hub.
                if (!hubID.HasValue)
                    m_dbCommand.CommandText = "SELECT ID, datafeedChar FROM league WHERE hubID IS NULL AND datafeedChar IS NOT NULL";
                else
                    m_dbCommand.CommandText = string.Format("SELECT ID, datafeedChar FROM league WHERE hubID={0}", hubID);
                using (MySqlDataReader reader = m_dbCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string sport = reader.GetString(1);

                        // For duplicate datafeedChar values the first ID returned is kept, and
                        // later rows are ignored instead of making Add throw.
                        if (!m_leagueIDs.ContainsKey(sport))
                            m_leagueIDs.Add(sport, reader.GetInt32(0));
                    }
                }

                m_teamIDs.Clear();
                if (!hubID.HasValue)
                    m_dbCommand.CommandText = "SELECT T.ID, T.datafeedChar FROM team T JOIN league L ON L.ID = T.leagueID WHERE L.hubID IS NULL AND T.datafeedChar IS NOT NULL";
                else
                    m_dbCommand.CommandText = string.Format("SELECT T.ID, T.datafeedChar FROM team T JOIN league L ON L.ID = T.leagueID WHERE L.hubID={0} AND T.datafeedChar IS NOT NULL", hubID);
                using (MySqlDataReader reader = m_dbCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string teamChar = reader.GetString(1);

                        if (!m_teamIDs.ContainsKey(teamChar))
                            m_teamIDs.Add(teamChar, reader.GetInt32(0));
                    }
                }
                
            }
            catch (Exception e)
            {
                // A database error here is logged and the run goes on with whatever entries were
                // loaded; AddGame then skips games whose league or team is missing.
                ErrorLog.Log(e.Message);
            }

            // Today's date with the configured on-air time of day, e.g. an on-air time of 18:30:00
            // gives today's date followed by 18:30:00.
            this.onairtime = string.Format("{0}-{1:00}-{2:00} {3}:{4:00}:{5:00}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, Globals.onairTime.Hour, Globals.onairTime.Minute, Globals.onairTime.Second);
            // Tomorrow's date with the configured expiry time; AddDays(1) is applied before year,
            // month and day are taken, so on the last day of a month the stamp rolls into the
            // first of the next month.
            this.expiry = string.Format("{0}-{1:00}-{2:00} {3}:{4:00}:{5:00}", DateTime.Now.AddDays(1).Year, DateTime.Now.AddDays(1).Month, DateTime.Now.AddDays(1).Day, Globals.expiryTime.Hour, Globals.expiryTime.Minute, Globals.expiryTime.Second);


            try
            {
                // nhl is entered relative to Globals.FtpDir, and the later
                // ChangeWorkingDirectoryUp relies on this to land back there before entering nba.
                // A failure is logged, and the download below is still tried in whatever directory
                // is current.
                m_ftp.ChangeWorkingDirectory(Globals.FtpDir);
                m_ftp.ChangeWorkingDirectory("nhl");
            }
            catch (Exception e)
            {
                ErrorLog.Log(e.Message);
            }

            // Set only when the regular schedule loads and has no games for today; a failed
            // download or parse leaves it false, so the preseason schedule is then not tried.
            bool tryprereg = false;

            try
            {
                // The stream stays open after the transfer because FTPInit sets
                // CloseStreamsAfterTransfer to false, and it is rewound because the download
                // leaves its position at the end.
                MemoryStream response = new MemoryStream();
                m_ftp.DownloadStream(response, "NHL_SCHEDULE.XML");
                response.Seek(0, SeekOrigin.Begin);


                // games is a deferred query, so Count() and the foreach each re-run the filter
                // over the loaded document. An entry is kept only when its date element's year,
                // month and date attributes equal today's. A missing element or attribute throws,
                // and the catch below then ends the whole schedule.
                var games = XDocument.Load(response)
                    .Descendants("game-schedule") // we don't take the root element
                    .Where(item => (int)item.Element("date").Attribute("year") == DateTime.Today.Year && (int)item.Element("date").Attribute("month") == DateTime.Today.Month && (int)item.Element("date").Attribute("date") == DateTime.Today.Day)
                    .Select(item => new
                    {
                        gamecode = (long)item.Element("gamecode").Attribute("code"),
                        hour = (int)item.Element("time").Attribute("hour"),
                        minute = (int)item.Element("time").Attribute("minute"),
                        vtricode = (string)item.Element("visiting-team").Element("team-name").Attribute("alias"),
                        htricode = (string)item.Element("home-team").Element("team-name").Attribute("alias"),
                        vnickname = (string)item.Element("visiting-team").Element("team-name").Attribute("name"),
                        hnickname = (string)item.Element("home-team").Element("team-name").Attribute("name"),
                        vcity = (string)item.Element("visiting-team").Element("team-city").Attribute("city"),
                        hcity = (string)item.Element("home-team").Element("team-city").Attribute("city"),
                        vteamID = (string)item.Element("visiting-team").Element("team-code").Attribute("id"),
                        hteamID = (string)item.Element("home-team").Element("team-code").Attribute("id")
                    });


                ErrorLog.Log(string.Format("# of NHL games: {0}", games.Count()));
                foreach (var item in games)
                {
                    // Each Game gets today's date with the feed's hour and minute and zero
                    // seconds, e.g. hour 19 and minute 5 give a gamestart ending in 19:05:00 and a
                    // matching gamestartDT.
                    Game game = new Game();
                    game.leagueName = "NHL";
                    game.gamestart = string.Format("{0}-{1:00}-{2:00} {3}:{4:00}:{5:00}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, item.hour, item.minute, 0);
                    game.gamestartDT = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, item.hour, item.minute, 0);
                    game.datafeedId = item.gamecode;

                    // A non-numeric or missing team id leaves vTeamID at 0 instead of failing;
                    // AddGame rejects only negative ids, so it then looks up a key ending in 0.
                    int.TryParse(item.vteamID, out game.vTeamID);
                    // A missing alias attribute makes vtricode null and ToUpper throw, and the
                    // catch then stops processing the rest of this schedule.
                    game.vTeam = item.vtricode.ToUpper();
                    game.vCity = item.vcity;
                    game.vNickname = item.vnickname;

                    int.TryParse(item.hteamID, out game.hTeamID);
                    game.hTeam = item.htricode.ToUpper();
                    game.hCity = item.hcity;
                    game.hNickname = item.hnickname;

                    // The sport string decides which extra tags AddGame writes; hockey adds shot
                    // and power-play tags.
                    AddGame(game, "hockey");
                }

                // Checked after the loop, so a schedule whose games were all skipped by AddGame
                // still counts as having games and suppresses the preseason lookup.
                if (games.Count() == 0)
                    tryprereg = true;
            }
            catch (Exception e)
            {
                ErrorLog.Log(e.Message);
            }
            try
            {
                // Runs only after a successful regular load that had no games for today; parsing
                // and mapping match the regular block above, and only the remote name and log text
                // differ.
                if (tryprereg)
                {
                    MemoryStream response = new MemoryStream();
                    m_ftp.DownloadStream(response, "NHL_SCHEDULE_PRE.XML");
                    response.Seek(0, SeekOrigin.Begin);


                    var games = XDocument.Load(response)
                        .Descendants("game-schedule") // we don't take the root element
                        .Where(item => (int)item.Element("date").Attribute("year") == DateTime.Today.Year && (int)item.Element("date").Attribute("month") == DateTime.Today.Month && (int)item.Element("date").Attribute("date") == DateTime.Today.Day)
                        .Select(item => new
                        {
                            gamecode = (long)item.Element("gamecode").Attribute("code"),
                            hour = (int)item.Element("time").Attribute("hour"),
                            minute = (int)item.Element("time").Attribute("minute"),
                            vtricode = (string)item.Element("visiting-team").Element("team-name").Attribute("alias"),
                            htricode = (string)item.Element("home-team").Element("team-name").Attribute("alias"),
                            vnickname = (string)item.Element("visiting-team").Element("team-name").Attribute("name"),
                            hnickname = (string)item.Element("home-team").Element("team-name").Attribute("name"),
                            vcity = (string)item.Element("visiting-team").Element("team-city").Attribute("city"),
                            hcity = (string)item.Element("home-team").Element("team-city").Attribute("city"),
                            vteamID = (string)item.Element("visiting-team").Element("team-code").Attribute("id"),
                            hteamID = (string)item.Element("home-team").Element("team-code").Attribute("id")
                        });


                    ErrorLog.Log(string.Format("# of preseason NHL games: {0}", games.Count()));
                    foreach (var item in games)
                    {
                        Game game = new Game();
                        game.leagueName = "NHL";
                        game.gamestart = string.Format("{0}-{1:00}-{2:00} {3}:{4:00}:{5:00}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, item.hour, item.minute, 0);
                        game.gamestartDT = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, item.hour, item.minute, 0);
                        game.datafeedId = item.gamecode;

                        int.TryParse(item.vteamID, out game.vTeamID);
                        game.vTeam = item.vtricode.ToUpper();
                        game.vCity = item.vcity;
                        game.vNickname = item.vnickname;

                        int.TryParse(item.hteamID, out game.hTeamID);
                        game.hTeam = item.htricode.ToUpper();
                        game.hCity = item.hcity;
                        game.hNickname = item.hnickname;

                        AddGame(game, "hockey");
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log(e.Message);
            }


            try
            {
                // Goes back up from nhl to Globals.FtpDir so that nba is opened as its sibling;
                // the NBA steps below mirror the NHL ones with basketball as the sport.
                m_ftp.ChangeWorkingDirectoryUp();

                m_ftp.ChangeWorkingDirectory("nba");
            }
            catch (Exception e)
            {
                ErrorLog.Log(e.Message);
            }

            // Reset so that the NHL outcome does not decide whether the NBA preseason schedule is
            // fetched.
            tryprereg = false;

            try
            {
                MemoryStream response = new MemoryStream();
                m_ftp.DownloadStream(response, "NBA_SCHEDULE.XML");
                response.Seek(0, SeekOrigin.Begin);


                var games = XDocument.Load(response)
                    .Descendants("game-schedule") // we don't take the root element
                    .Where(item => (int)item.Element("date").Attribute("year") == DateTime.Today.Year && (int)item.Element("date").Attribute("month") == DateTime.Today.Month && (int)item.Element("date").Attribute("date") == DateTime.Today.Day)
                    .Select(item => new
                    {
                        gamecode = (long)item.Element("gamecode").Attribute("code"),
                        hour = (int)item.Element("time").Attribute("hour"),
                        minute = (int)item.Element("time").Attribute("minute"),
                        vtricode = (string)item.Element("visiting-team").Element("team-name").Attribute("alias"),
                        htricode = (string)item.Element("home-team").Element("team-name").Attribute("alias"),
                        vnickname = (string)item.Element("visiting-team").Element("team-name").Attribute("name"),
                        hnickname = (string)item.Element("home-team").Element("team-name").Attribute("name"),
                        vcity = (string)item.Element("visiting-team").Element("team-city").Attribute("city"),
                        hcity = (string)item.Element("home-team").Element("team-city").Attribute("city"),
                        vteamID = (string)item.Element("visiting-team").Element("team-code").Attribute("id"),
                        hteamID = (string)item.Element("home-team").Element("team-code").Attribute("id")
                    });


                ErrorLog.Log(string.Format("# of NBA games: {0}", games.Count()));
                foreach (var item in games)
                {
                    Game game = new Game();
                    game.leagueName = "NBA";
                    game.gamestart = string.Format("{0}-{1:00}-{2:00} {3}:{4:00}:{5:00}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, item.hour, item.minute, 0);
                    game.gamestartDT = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, item.hour, item.minute, 0);
                    game.datafeedId = item.gamecode;

                    int.TryParse(item.vteamID, out game.vTeamID);
                    game.vTeam = item.vtricode.ToUpper();
                    game.vCity = item.vcity;
                    game.vNickname = item.vnickname;

                    int.TryParse(item.hteamID, out game.hTeamID);
                    game.hTeam = item.htricode.ToUpper();
                    game.hCity = item.hcity;
                    game.hNickname = item.hnickname;

                    // Basketball games get only the common tags in AddGame.
                    AddGame(game, "basketball");
                }

                if (games.Count() == 0)
                    tryprereg = true;

            }
            catch (Exception e)
            {
                ErrorLog.Log(e.Message);
            }
            try
            {
                // Same rule as for hockey: the NBA preseason schedule is read only when the
                // regular NBA one loaded and held no games for today.
                if (tryprereg)
                {
                    MemoryStream response = new MemoryStream();
                    m_ftp.DownloadStream(response, "NBA_SCHEDULE_PRE.XML");
                    response.Seek(0, SeekOrigin.Begin);


                    var games = XDocument.Load(response)
                        .Descendants("game-schedule") // we don't take the root element
                        .Where(item => (int)item.Element("date").Attribute("year") == DateTime.Today.Year && (int)item.Element("date").Attribute("month") == DateTime.Today.Month && (int)item.Element("date").Attribute("date") == DateTime.Today.Day)
                        .Select(item => new
                        {
                            gamecode = (long)item.Element("gamecode").Attribute("code"),
                            hour = (int)item.Element("time").Attribute("hour"),
                            minute = (int)item.Element("time").Attribute("minute"),
                            vtricode = (string)item.Element("visiting-team").Element("team-name").Attribute("alias"),
                            htricode = (string)item.Element("home-team").Element("team-name").Attribute("alias"),
                            vnickname = (string)item.Element("visiting-team").Element("team-name").Attribute("name"),
                            hnickname = (string)item.Element("home-team").Element("team-name").Attribute("name"),
                            vcity = (string)item.Element("visiting-team").Element("team-city").Attribute("city"),
                            hcity = (string)item.Element("home-team").Element("team-city").Attribute("city"),
                            vteamID = (string)item.Element("visiting-team").Element("team-code").Attribute("id"),
                            hteamID = (string)item.Element("home-team").Element("team-code").Attribute("id")
                        });


                    ErrorLog.Log(string.Format("# of preseason NBA games: {0}", games.Count()));
                    foreach (var item in games)
                    {
                        Game game = new Game();
                        game.leagueName = "NBA";
                        game.gamestart = string.Format("{0}-{1:00}-{2:00} {3}:{4:00}:{5:00}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, item.hour, item.minute, 0);
                        game.gamestartDT = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, item.hour, item.minute, 0);
                        game.datafeedId = item.gamecode;

                        int.TryParse(item.vteamID, out game.vTeamID);
                        game.vTeam = item.vtricode.ToUpper();
                        game.vCity = item.vcity;
                        game.vNickname = item.vnickname;

                        int.TryParse(item.hteamID, out game.hTeamID);
                        game.hTeam = item.htricode.ToUpper();
                        game.hCity = item.hcity;
                        game.hNickname = item.hnickname;

                        AddGame(game, "basketball");
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log(e.Message);
            }


            // Both connections are closed at the end even when every sport failed, because the
            // download and parse steps above catch and log their own exceptions.
            FTPDisconnect();
            DBDisconnect();
        }
        
        #region ftp stuff
        /// <summary>
        /// Closes any connection left from an earlier run before applying the server, credentials
        /// and transfer settings from Globals, so that they take effect on a fresh Connect.
        /// </summary>
        private void FTPInit()
        {
            if (m_ftp.IsConnected)
            {
                m_ftp.Close();
            }

            m_ftp.ServerAddress = Globals.FtpUrl;
            m_ftp.UserName = Globals.FtpUserid;
            m_ftp.Password = Globals.FtpPassword;
            m_ftp.TransferType = FTPTransferType.ASCII;
            m_ftp.CloseStreamsAfterTransfer = false;


        }

        /// <summary>
        /// Connects only when not already connected and reports the outcome through IsConnected
        /// instead of the exception, so a failed Connect returns false after closing and logging.
        /// </summary>
        private bool FTPConnect()
        {
            try
            {
                if (!m_ftp.IsConnected)
                {
                    m_ftp.Connect();
                }
            }
            catch (Exception e)
            {
                FTPDisconnect();
                ErrorLog.Log(e.Message);
            }
            return m_ftp.IsConnected;
        }

        /// <summary>
        /// Errors while closing are discarded, so it can be called on any path, including from
        /// FTPConnect's catch.
        /// </summary>
        private void FTPDisconnect()
        {
            try
            {
                if (m_ftp.IsConnected)
                {
                    m_ftp.Close();
                }
            }
            catch
            {
            }
        }

        #endregion

        #region db stuff

        /// <summary>
        /// Builds a new connection from the Globals settings on every call and rebinds the shared
        /// command to it; the string sets a 30 second connect timeout, a 60 second default command
        /// timeout and utf8.
        /// </summary>
        private void DBInit()
        {
            string connectStr = string.Format("data source={0};user id={1};password={2};database={3};port={4};Connect Timeout=30;Default Command Timeout=60;CharSet=utf8", Globals.MySQLServer, Globals.MySQLUserid, Globals.MySQLPassword, Globals.MySQLdb, Globals.MySQLPort);
            m_dbConn = new MySqlConnection(connectStr);

            m_dbCommand.CommandType = System.Data.CommandType.Text;
            m_dbCommand.Connection = m_dbConn;
        }

        /// <summary>
        /// Opens only when not already open; any failure is logged and returned as false, which
        /// makes ReadFeed close FTP and stop.
        /// </summary>
        private bool DBConnect()
        {
            try
            {

                if (m_dbConn.State != System.Data.ConnectionState.Open)
                    m_dbConn.Open();
            }
            catch (Exception e)
            {
                ErrorLog.Log("Error connecting to the server: " + e.Message);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Reports failure as false with a log entry; ReadFeed ignores the return value.
        /// </summary>
        private bool DBDisconnect()
        {
            try
            {
                m_dbConn.Close();
            }
            catch (Exception e)
            {
                ErrorLog.Log("Error disconnecting to the server: " + e.Message);
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Stores one game unless it is incomplete, unknown or already present. Preconditions: the
        /// connection is open, both maps are loaded, and expiry and onairtime are set, all of which
        /// ReadFeed does first. Each early return skips the game silently, and database errors are
        /// not caught here but go to the caller.
        /// </summary>
        public void AddGame(Game game, string sport)
        {
            // Rejects an empty league name or negative team ids; an id of 0 from a failed parse
            // passes this test.
            if (game.leagueName.Length == 0 || game.vTeamID < 0 || game.hTeamID < 0)
                return;

            int leagueID;
            if (!m_leagueIDs.TryGetValue(game.leagueName, out leagueID))
                return;

            int vteamid;
            string key = string.Format("{0}{1}", game.leagueName, game.vTeamID);
            if (!m_teamIDs.TryGetValue(key, out vteamid))
                return;
            int hteamid;
            key = string.Format("{0}{1}", game.leagueName, game.hTeamID);
            if (!m_teamIDs.TryGetValue(key, out hteamid))
                return;

            // A score row with this league and feed game code means the game was stored by an
            // earlier run, so it is not inserted twice.
            m_dbCommand.CommandText = string.Format("SELECT count(*) FROM score WHERE leagueID={0} AND datafeedID={1}", leagueID, game.datafeedId);
            using (MySqlDataReader reader = m_dbCommand.ExecuteReader())
            {
                // count(*) always returns one row, so the result of Read is not checked.
                reader.Read();
                if (reader.GetInt32(0) != 0)
                    return;
            }

            // gamestate, hscore and vscore come from the Game as passed in; ReadFeed does not set
            // them, so they carry whatever values the Game holds by default.
            m_dbCommand.CommandText = "INSERT INTO score (leagueID, hteamID, vteamID, gamestate, hscore, vscore, output, status, gamestart, expires, onairstart, datafeedID) VALUES (@leagueID, @hteamID, @vteamID, @gamestate, @hscore, @vscore, @output, @status, @gamestart, @expires, @onairstart, @datafeedID)";
            m_dbCommand.Parameters.Clear();
            m_dbCommand.Parameters.AddWithValue("@leagueID", leagueID);
            m_dbCommand.Parameters.AddWithValue("@hteamID", hteamid);
            m_dbCommand.Parameters.AddWithValue("@vteamID", vteamid);
            m_dbCommand.Parameters.AddWithValue("@gamestate", game.status);
            m_dbCommand.Parameters.AddWithValue("@hscore", game.hScore);
            m_dbCommand.Parameters.AddWithValue("@vscore", game.vScore);
            // Every new row is created with output true and an empty status.
            m_dbCommand.Parameters.AddWithValue("@output", true);
            m_dbCommand.Parameters.AddWithValue("@status", string.Empty);
            m_dbCommand.Parameters.AddWithValue("@gamestart", game.gamestart);
            m_dbCommand.Parameters.AddWithValue("@expires", expiry);
            m_dbCommand.Parameters.AddWithValue("@onairstart", onairtime);
            m_dbCommand.Parameters.AddWithValue("@datafeedID", game.datafeedId);
            m_dbCommand.ExecuteNonQuery();
            // The generated ID of the new score row links each tag row to it, and it is read right
            // after the insert, before the command runs anything else.
            int newId = (int)m_dbCommand.LastInsertedId;

            var defaultWebTags = new List<DTag>();
            // gamestartPT is the start time moved three hours earlier, e.g. 19:05 becomes 16:05 on
            // the same day and 01:30 becomes 22:30 on the day before, stored with type date.
            defaultWebTags.Add(new DTag("gamestartPT", game.gamestartDT.AddHours(-3).ToString(MYSQL_DATETIME_FORMAT), "date"));
            // These nine tags are written for every sport, all empty and of type text.
            defaultWebTags.Add(new DTag("statusShort", string.Empty, "text"));
            defaultWebTags.Add(new DTag("vrecord", string.Empty, "text"));
            defaultWebTags.Add(new DTag("hrecord", string.Empty, "text"));
            defaultWebTags.Add(new DTag("vodds", string.Empty, "text"));
            defaultWebTags.Add(new DTag("hodds", string.Empty, "text"));
            defaultWebTags.Add(new DTag("total", string.Empty, "text"));
            defaultWebTags.Add(new DTag("period", string.Empty, "text"));
            defaultWebTags.Add(new DTag("clock", string.Empty, "text"));

            // Hockey adds four more, giving thirteen rows: the shot counts start at "0" with type
            // number and the power-play fields start empty.
            if (sport == "hockey")
            {
                defaultWebTags.Add(new DTag("vshots", "0", "number"));
                defaultWebTags.Add(new DTag("hshots", "0", "number"));
                defaultWebTags.Add(new DTag("vpowerplay", string.Empty, "text"));
                defaultWebTags.Add(new DTag("hpowerplay", string.Empty, "text"));
            }

            // Each tag is its own insert with no transaction around the group, so an error part
            // way leaves the score row and the earlier tags in place and passes the exception to
            // ReadFeed's catch.
            foreach (var d in defaultWebTags)
            {
                m_dbCommand.CommandText = "INSERT INTO score_tag (scoreID, `key`, `value`, `type`) VALUES (@id, @key, @value, @type)";
                m_dbCommand.Parameters.Clear();
                m_dbCommand.Parameters.AddWithValue("@key", d.k);
                m_dbCommand.Parameters.AddWithValue("@value", d.v);
                m_dbCommand.Parameters.AddWithValue("@type", d.t);
                m_dbCommand.Parameters.AddWithValue("@id", newId);
                m_dbCommand.ExecuteNonQuery();
            }

            // At this point CommandText holds the last score_tag insert, so that statement with
            // its placeholders is what gets logged.
            ErrorLog.Log(string.Format("Inserting game into database: {0}", m_dbCommand.CommandText));
        }
    }
}
