/*
 * Looks up per-gamer statistics by gamertag and can render a record as a small tagged text string.
 * GetGamerInfo does a linear search of the shared gamersInfo list and falls back to a zeroed
 * record when no entry matches.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace BidWhist
{
    /// <summary>
    /// A value type, so each record that GetGamerInfo returns is a copy, and changing its fields
    /// leaves the stored entry unchanged.
    /// </summary>
    struct GamerInfo
    {
        public string Gamertag;
        public int Rank;
        public int NumPlayed;
        public int NumWon;
        public int NumAbandoned;
        public int NumSessions;
        public int NumHostings;

        public GamerInfo(string gamertag, int rank, int numPlayed, int numWon, int numAbandoned, int numSessions, int numHostings)
        {
            Gamertag = gamertag;
            Rank = rank;
            NumPlayed = numPlayed;
            NumWon = numWon;
            NumAbandoned = numAbandoned;
            NumSessions = numSessions;
            NumHostings = numHostings;
        }

        /// <summary>
        /// Returns the gamertag, with Resources.HostSuffix appended only when isHost is true.
        /// </summary>
        public string GetBriefInfo(float size, SpriteFont font, bool isHost)
        {
            return isHost ? Gamertag + Resources.HostSuffix : Gamertag;
        }

        public string ToXML()
        {
            // Writes one two-letter tag pair per field, in declaration order, and wraps the
            // gamertag in double quotes.
            return "<TG>\"" + Gamertag + "\"</TG>" + 
                         "<RK>" + Rank.ToString() + "</RK>" +
                         "<NP>" + NumPlayed.ToString() + "</NP>" +
                         "<NW>" + NumWon.ToString() + "</NW>" +
                         "<NA>" + NumAbandoned.ToString() + "</NA>" +
                         "<NS>" + NumSessions.ToString() + "</NS>" +
                         "<NH>" + NumHostings.ToString() + "</NH>";
        }
    }

    static class GamersDatabase
    {
        /// <summary>
        /// The first entry whose gamertag matches exactly wins, so a duplicate later in the list is
        /// never returned.
        /// </summary>
        public static GamerInfo GetGamerInfo(NetworkGamer gamer)
        {
            string gamertag = gamer.Gamertag;

            foreach (GamerInfo info in gamersInfo)
            {
                if (info.Gamertag == gamertag) return info;
            }

            // The fallback record is built fresh and is not added to gamersInfo.
            return new GamerInfo(gamertag, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// This is the shared list that GetGamerInfo searches, and none of the shown code adds to
        /// it.
        /// </summary>
        static ArrayR<GamerInfo> gamersInfo = new ArrayR<GamerInfo>(0, 64);
    }
}
