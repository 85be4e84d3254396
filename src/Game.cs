/*
 * Holds one game's box-score data as public fields with defaults: league, visiting (v) and home
 * (h) team names, cities, IDs and scores, plus start time and status.
 */
using System;

namespace StatsBoxscores
{
    public class Game
    {
        public long datafeedId;

        public string leagueName = string.Empty;
        public string vNickname = string.Empty;
        public string hNickname = string.Empty;
        public string vCity = string.Empty;
        public string hCity = string.Empty;
        /// <summary>
        /// Team IDs start at -1 until assigned.
        /// </summary>
        public int vTeamID = -1;
        public int hTeamID = -1;
        public string vTeam = string.Empty;
        public string hTeam = string.Empty;
        /// <summary>
        /// Scores are kept as strings and start at "0".
        /// </summary>
        public string vScore = "0";
        public string hScore = "0";

        public string gamestart = string.Empty;
        /// <summary>
        /// Defaults to the object's creation time and is not derived from gamestart.
        /// </summary>
        public DateTime gamestartDT = DateTime.Now;

        public string status = "Pregame";
    }
}
