/*
 * Runs the import end to end against live database and FTP servers. Each test seeds league and
 * team rows through Sql, saves schedule XML under the FTP root with WriteSchedule, runs
 * Datafeed.ReadFeed (or Program.Main), then checks the score and score_tag rows or the log file.
 * The constructor loads the settings and empties the folders and tables. Dispose loads the
 * settings again before emptying them, because Globals is static and a test may have changed it.
 * Team IDs follow league ID × 100 + feed id, so the expected hteamID and vteamID values can be
 * read straight off the feed ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BLSoft;
using MySql.Data.MySqlClient;
using ReaderUtils;
using Xunit;

namespace StatsBoxscores.Tests
{
    /// <summary>
    /// Runs the import against the MariaDB and FTP server that scripts/servers.sh starts, with
    /// the shipped settings. Each test starts from empty tables and schedule folders and leaves
    /// them so.
    /// </summary>
    public class DatafeedTests : IDisposable
    {
        private static readonly string m_settingsFile = Path.Combine(AppContext.BaseDirectory, "settings.xml");
        /// <summary>
        /// Local disk path of the FTP server's root; files written beneath it are what the import
        /// downloads.
        /// </summary>
        private static readonly string m_ftpRoot = Path.Combine(Environment.GetEnvironmentVariable("STATS_RUN") ?? "/tmp/statsboxscores", "ftp");
        private static readonly DateTime m_today = DateTime.Today;

        private readonly string m_connectStr;
        private readonly string m_scheduleDir;

        public DatafeedTests()
        {
            Globals.Load(m_settingsFile);
            m_connectStr = string.Format("server={0};port={1};user id={2};password={3};database={4}", Globals.MySQLServer, Globals.MySQLPort, Globals.MySQLUserid, Globals.MySQLPassword, Globals.MySQLdb);
            // The leading slash is trimmed because Path.Combine drops m_ftpRoot when its second
            // argument is rooted.
            m_scheduleDir = Path.Combine(m_ftpRoot, Globals.FtpDir.TrimStart('/'));
            // Cleaning first means rows or files left behind by an aborted earlier run cannot
            // change this test's counts.
            CleanUp();
        }

        public void Dispose()
        {
            // RefusedServer… overwrites FtpPassword or MySQLPort in the shared Globals, so later
            // tests would inherit the broken value without this reload.
            Globals.Load(m_settingsFile);
            CleanUp();
        }

        #region helpers

        private void CleanUp()
        {
            // Only the XML files go; the per-league folders stay, since WriteSchedule saves into
            // them without creating them.
            foreach (string file in Directory.GetFiles(m_scheduleDir, "*.XML", SearchOption.AllDirectories))
                File.Delete(file);
            // Rows are removed before the rows they point to: score_tag.scoreID points to score,
            // score to team and league, and team to league.
            Sql("DELETE FROM score_tag");
            Sql("DELETE FROM score");
            Sql("DELETE FROM team");
            Sql("DELETE FROM league");
        }

        /// <summary>
        /// Runs one statement with values as @p0, @p1, ... and returns its rows.
        /// </summary>
        private List<object[]> Sql(string text, params object[] values)
        {
            // Each call opens its own connection. ExecuteReader serves for INSERT and DELETE too;
            // they just return an empty list.
            using var conn = new MySqlConnection(m_connectStr);
            conn.Open();
            using var cmd = new MySqlCommand(text, conn);
            // Position i binds as @p{i}; for example, values[1] fills @p1.
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            var rows = new List<object[]>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Adds a league and one team per feed id; the team's ID is the league's ID times 100
        /// plus the feed id.
        /// </summary>
        private void AddLeague(int id, int? hubID, string name, params int[] feedTeamIDs)
        {
            Sql("INSERT INTO league (ID, hubID, datafeedChar) VALUES (@p0, @p1, @p2)", id, hubID, name);
            foreach (int feedID in feedTeamIDs)
                Sql("INSERT INTO team (ID, leagueID, datafeedChar) VALUES (@p0, @p1, @p2)", id * 100 + feedID, id, name + feedID);
        }

        private static XElement Game(long code, int days, int hour, int minute, int vFeedID, int hFeedID)
        {
            // days is an offset from today: 0 is today, 1 tomorrow, -1 yesterday.
            DateTime date = m_today.AddDays(days);
            return new XElement("game-schedule",
                new XElement("gamecode", new XAttribute("code", code)),
                new XElement("date", new XAttribute("year", date.Year), new XAttribute("month", date.Month), new XAttribute("date", date.Day)),
                new XElement("time", new XAttribute("hour", hour), new XAttribute("minute", minute)),
                Team("visiting-team", vFeedID), Team("home-team", hFeedID));
        }

        private static XElement Team(string side, int feedID)
        {
            return new XElement(side,
                new XElement("team-name", new XAttribute("alias", "t" + feedID), new XAttribute("name", "Team " + feedID)),
                new XElement("team-city", new XAttribute("city", "City " + feedID)),
                new XElement("team-code", new XAttribute("id", feedID)));
        }

        /// <summary>
        /// Writes a schedule file into the league folder that its name starts with.
        /// </summary>
        private void WriteSchedule(string file, params XElement[] games)
        {
            // For example, "NHL_SCHEDULE_PRE.XML" is saved in the "nhl" folder under
            // m_scheduleDir.
            new XDocument(new XElement("schedule", games)).Save(Path.Combine(m_scheduleDir, file.Substring(0, 3).ToLower(), file));
        }

        private List<long> GameCodes()
        {
            // The (long) cast expects datafeedID to come back as a 64-bit integer.
            return Sql("SELECT datafeedID FROM score ORDER BY datafeedID").Select(r => (long)r[0]).ToList();
        }

        #endregion

        [Fact]
        public void ImportAddsTodaysKnownGamesWithTheirTags()
        {
            AddLeague(1, null, "NHL", 12, 13);
            AddLeague(2, null, "NBA", 5, 6);
            // Only 101 and 102 should import: 103 is tomorrow, and 104's home feed id 99 has no
            // team row.
            WriteSchedule("NHL_SCHEDULE.XML", Game(101, 0, 19, 5, 12, 13), Game(102, 0, 20, 30, 13, 12), Game(103, 1, 19, 5, 12, 13), Game(104, 0, 19, 5, 12, 99));
            // 203 is dated yesterday and 204's visiting feed id 77 is unknown, so only 201 and 202
            // should import.
            WriteSchedule("NBA_SCHEDULE.XML", Game(201, 0, 21, 0, 5, 6), Game(202, 0, 22, 0, 6, 5), Game(203, -1, 21, 0, 5, 6), Game(204, 0, 21, 0, 77, 6));

            new Datafeed().ReadFeed(null);

            var rows = Sql("SELECT datafeedID, leagueID, hteamID, vteamID, gamestate, gamestart, expires, onairstart, (SELECT count(*) FROM score_tag WHERE scoreID = score.ID) FROM score ORDER BY datafeedID");
            Assert.Equal(new long[] { 101, 102, 201, 202 }, rows.Select(r => (long)r[0]));
            DateTime expires = m_today.AddDays(1).AddHours(3), onair = m_today.AddHours(6);
            // Game 101 has visitor 12 and home 13 in league 1, giving hteamID 113 and vteamID 112.
            // Both leagues expect expiry at 03:00 tomorrow and on-air at 06:00 today, but a
            // different tag count per league.
            Assert.Equal(new object[] { 101L, 1, 113, 112, "Pregame", m_today.AddHours(19).AddMinutes(5), expires, onair, 13L }, rows[0]);
            Assert.Equal(new object[] { 202L, 2, 205, 206, "Pregame", m_today.AddHours(22), expires, onair, 9L }, rows[3]);

            var tags = Sql("SELECT t.`key`, t.`value`, t.`type` FROM score_tag t JOIN score s ON s.ID = t.scoreID WHERE s.datafeedID = @p0 AND t.`key` IN ('gamestartPT', 'vshots', 'hpowerplay') ORDER BY t.`key`", 101);
            // gamestartPT is expected three hours before gamestart: 19:05 becomes 16:05.
            Assert.Equal(new object[] { "gamestartPT", m_today.AddHours(16).AddMinutes(5).ToString("yyyy-MM-dd HH:mm:ss"), "date" }, tags[0]);
            // All tag values come back as strings, so an empty text tag is "" and a zero number
            // tag is "0".
            Assert.Equal(new object[] { "hpowerplay", "", "text" }, tags[1]);
            Assert.Equal(new object[] { "vshots", "0", "number" }, tags[2]);
        }

        [Fact]
        public void PreseasonFileIsReadOnlyWhenTheRegularOneHasNoGameToday()
        {
            AddLeague(1, null, "NHL", 1, 2);
            AddLeague(2, null, "NBA", 1, 2);
            // The regular NHL file has only a game tomorrow, so its preseason game 102 is
            // expected. NBA's regular file has a game today, so its preseason game 202 must be
            // skipped.
            WriteSchedule("NHL_SCHEDULE.XML", Game(101, 1, 19, 0, 1, 2));
            WriteSchedule("NHL_SCHEDULE_PRE.XML", Game(102, 0, 19, 0, 1, 2));
            WriteSchedule("NBA_SCHEDULE.XML", Game(201, 0, 19, 0, 1, 2));
            WriteSchedule("NBA_SCHEDULE_PRE.XML", Game(202, 0, 19, 0, 1, 2));

            new Datafeed().ReadFeed(null);

            Assert.Equal(new long[] { 102, 201 }, GameCodes());
        }

        [Fact]
        public void HubSelectsItsOwnLeaguesAndNullSelectsThoseWithNoHub()
        {
            // Both leagues use the datafeedChar "NHL", so the same file feeds each of them and
            // only the hub decides which league gets the game.
            AddLeague(1, 7, "NHL", 1, 2);
            AddLeague(2, null, "NHL", 1, 2);
            WriteSchedule("NHL_SCHEDULE.XML", Game(101, 0, 19, 0, 1, 2));
            var datafeed = new Datafeed();

            datafeed.ReadFeed(7);
            // Hub 7 selects only league 1, so home feed id 2 becomes team 102.
            Assert.Equal(new object[] { 1, 102 }, Assert.Single(Sql("SELECT leagueID, hteamID FROM score")));

            datafeed.ReadFeed(null);
            // The filter leaves out league 1's row from the first run, so only the row added for
            // the league with no hub is checked.
            Assert.Equal(new object[] { 2, 202 }, Assert.Single(Sql("SELECT leagueID, hteamID FROM score WHERE leagueID <> 1")));
        }

        [Fact]
        public void SecondRunOnTheSameDayAddsNothing()
        {
            AddLeague(1, null, "NHL", 1, 2);
            WriteSchedule("NHL_SCHEDULE.XML", Game(101, 0, 19, 0, 1, 2));

            new Datafeed().ReadFeed(null);
            new Datafeed().ReadFeed(null);

            // A second run on the same day must leave exactly one score and its 13 tags.
            Assert.Equal(new object[] { 1L, 13L }, Sql("SELECT (SELECT count(*) FROM score), (SELECT count(*) FROM score_tag)").Single());
        }

        [Theory]
        [InlineData("ftp", "Code: 530")]
        [InlineData("db", "Error connecting to the server")]
        public void RefusedServerEndsTheRunWithNothingWrittenAndTheErrorLogged(string server, string logged)
        {
            AddLeague(1, null, "NHL", 1, 2);
            WriteSchedule("NHL_SCHEDULE.XML", Game(101, 0, 19, 0, 1, 2));
            // A wrong FTP password or database port 1 makes one server refuse the run; Dispose
            // restores both settings.
            if (server == "ftp")
                Globals.FtpPassword = "wrong";
            else
                Globals.MySQLPort = 1;
            string logFile = Path.Combine(Globals.dataDir, ErrorLog.FILE_NAME);
            // The log file persists across runs, so only text appended after this length is
            // checked.
            long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;

            new Datafeed().ReadFeed(null);

            string log = File.ReadAllText(logFile).Substring((int)logStart);
            Assert.Contains(logged, log);
            // The absence of this line shows the run stopped before it held both connections.
            Assert.DoesNotContain("Connected to both FTP and DB", log);
            Assert.Empty(GameCodes());
        }

        [Fact]
        public void StartRunsTheImportForTheHubInItsArgument()
        {
            AddLeague(1, 7, "NHL", 1, 2);
            WriteSchedule("NHL_SCHEDULE.XML", Game(101, 0, 19, 0, 1, 2));

            // Main loads settings.xml from the same base directory as m_settingsFile, so it sees
            // the seeded hub 7 data.
            Program.Main(new[] { "7" });

            Assert.Equal(new long[] { 101 }, GameCodes());
        }
    }
}
