/*
 * Scores a finished round and plays its result animation. The constructor reorders the players
 * into bidding pair and other pair, then adds this round's points to every player's TeamScore, so
 * one instance must be built per round. Update advances a phase timer and moves the summary panel,
 * returning false once the whole sequence ends. Draw uses the same timer: early on, a two-line
 * message grows and flies from the bidders' pictures to the screen center, and later the summary
 * panel slides up, holds, and slides back down. IsGameOver and GetGameWinners read the scores
 * after the addition.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;


namespace BidWhist
{
    //======================================================================
    //	Animates end of round results along with message.
    //======================================================================
    class WinningAnim : IDisposable
    {
        /// <summary>
        /// A team reaching +7 wins the game. The bidding team reaching -7 loses it.
        /// </summary>
        public const int TeamScoreWin = 7;

        // Animation phases
        private const float PhaseTextStartFly     =   0;
        /// <summary>
        /// The timeline runs as follows: the message flies from 0 to 1.5 and holds until 3.5. The
        /// panel slides in from 3.5 to 4.1, a span of 0.6, stays until 12.1, and slides out until
        /// 12.7.
        /// </summary>
        private const float PhaseTextEndFly       =   1.5f;
        private const float PhaseDeploySummary    =   3.5f;
        private const float PhaseEndDeploySummary =   4.1f;
        private const float PhaseRetractSummary   =  12.1f;
        private const float PhaseEnd              =  12.7f;

        // Deploy/Retract Summary Phase
        private const float DeployRetractSummaryTime = 0.6f;

        // Summary Panel constants
        private static readonly Rectangle SummaryRct = new Rectangle(0, 0, 800, 500);
        /// <summary>
        /// These match SummaryRct's 800x500 size and are used to center the panel on the virtual
        /// screen.
        /// </summary>
        private const int SummaryWidth = 800;
        private const int SummaryWidthOver2 = SummaryWidth / 2;
        private const int SummaryHeight = 500;
        /// <summary>
        /// The offsets are measured from a team block's center X and base Y. Pictures sit 80 to the
        /// left and right of center, with labels, pictures and gamertags stacked at Y 83, 150 and
        /// 205.
        /// </summary>
        private const int XPicsOffset = 80;
        private const int YFirstLabel = 83;
        private const int YFirstPics = 150;
        private const int YFirstGamertags = 205;
        private const int XBidAndOutcomeOffset = 260;
        private const int YBidAndOutcome = 160;
        private const int YBidAndOutcomeOffset = 15;
        
        /// <summary>
        /// The two game-score blocks sit 173 below the panel top, at 184 left and right of center.
        /// Their score lines are at Y 425.
        /// </summary>
        private const int YInc = 173;
        private const int XTeamsOffset = 184;
        private const int YTeamsScore = 425;
        
        /// <summary>
        /// DimOver2PlayerPicture is half the 80-pixel size that every gamer picture is scaled to.
        /// </summary>
        private const int WidthGamertags = 130;
        private const int DimOver2PlayerPicture = 40;
        
        // Picture background
        private static readonly Rectangle PicBackRct = new Rectangle(2, 502, 80, 80);
        /// <summary>
        /// This is half of PicBackRct's 80x80, used as the draw origin so the backdrop centers on
        /// the picture position.
        /// </summary>
        private const int PicBackDimOver2 = 40;
        
        // Message Offset
        private const int YMessageOffset = 15;

        // Text colors
        private static readonly Color TxtColorLighter = Color.White;
        private static readonly Color TxtColorDarker = new Color(120, 200, 255);
        private static readonly Color TxtColorGood = new Color(0x05, 0xB4, 0x64);
        private static readonly Color TxtColorMessageGood = Color.Blue;
        private static readonly Color TxtColorBad = new Color(0xF0, 0x40, 0x40);

        /// <summary>
        /// parent is used only to ask whether a player is local, so that player's gamertag can be
        /// highlighted.
        /// </summary>
        PlayTable parent;
        /// <summary>
        /// After construction, slots 0 and 1 hold the bidding pair and slots 2 and 3 hold the other
        /// pair.
        /// </summary>
        Player[] players;

        // animation fields
        float phase;

        /// <summary>
        /// These are the points this round added to each team. otherTeamScoreAdded stays 0 when the
        /// other pair won six books or fewer.
        /// </summary>
        int biddersTeamNumber;
        int biddersTeamScoreAdded;
        int otherTeamScoreAdded;

        /// <summary>
        /// Each flag is set when the pair won all thirteen books, meaning six plus seven over.
        /// </summary>
        bool biddersTeamBoston = false;
        bool otherTeamBoston = false;

        /// <summary>
        /// The panel's current top-left moves between a centered position and a position exactly
        /// one screen height lower.
        /// </summary>
        Vector2 posSummary;
        Vector2 deployedPosSummary;
        Vector2 retractedPosSummary;

        //----------------------------------------------------------------------
        public bool IsGameOver
        {
            // players[0] and players[2] stand for their teams, as both players of a team always
            // receive the same addition.
            get { return GameWonByBidders || GameLostByBidders; }
        }

        //----------------------------------------------------------------------
        public bool GameWonByBidders
        {
            get { return players[0].TeamScore >= TeamScoreWin; }
        }

        //----------------------------------------------------------------------
        public bool GameLostByBidders
        {
            // The bidding pair loses at -7 or when the other pair reaches 7. GameWonByBidders is
            // tested first wherever both are checked.
            get { return players[0].TeamScore <= -TeamScoreWin || players[2].TeamScore >= TeamScoreWin; }
        }

        //----------------------------------------------------------------------
        public WinningAnim(PlayTable parent, ArrayR<Player> players, int wonBidPlayerIdx, int otherWonBidPlayerIdx)
        {
            this.parent = parent;
            // This loop and the scoring index slots 0 to 3.
            this.players = new Player[players.Count];

            // The winning bidder's seat parity picks the team. An even index such as 0 or 2 gives
            // team 1, and an odd index such as 3 gives team 2.
            biddersTeamNumber = (Useful.IsOdd(wonBidPlayerIdx)? 2 : 1);

            // Sort players (serialized): idx0, idx1 = bidding team; 2, 3 = other team
            this.players[0] = players[wonBidPlayerIdx];
            // Scoring treats slots 0 and 1 as the bidding pair, so otherWonBidPlayerIdx must name
            // the winning bidder's partner.
            this.players[1] = players[otherWonBidPlayerIdx];

            // The first two remaining players in seat order fill slots 2 and 3, and the loop stops
            // once slot 3 is set.
            for (int c = 0; c < players.Count; c++)
            {
                if (c == wonBidPlayerIdx || c == otherWonBidPlayerIdx)
                    continue;

                if (this.players[2] == null)
                    this.players[2] = players[c];
                else
                {
                    this.players[3] = players[c];
                    break;
                }
            }

            // Each call adds points to players' TeamScore, so both must run exactly once per
            // round. The win and loss checks read the totals afterward.
            CalculateTeamScore(true);
            CalculateTeamScore(false);

            // Animation components
            phase = PhaseTextStartFly;

            // This centers the 800x500 panel on the virtual screen.
            deployedPosSummary = new Vector2((Resolution.VirtWidth - SummaryWidth)/2, (Resolution.VirtHeight - SummaryHeight)/2);
            retractedPosSummary = new Vector2(deployedPosSummary.X, deployedPosSummary.Y + Resolution.VirtHeight);
            // The panel starts off-screen below and stays there until the deploy phase.
            posSummary = retractedPosSummary;
        }

        public void Dispose()
        {
        }
        //----------------------------------------------------------------------
        private void CalculateTeamScore(bool biddingTeam)
        {
            BidInterface bidInterface;
            int bidded;
            int won;
            int diff;

            if (biddingTeam) // Bidding team
            {
                bidInterface = players[0].BidInterface;
                bidded = bidInterface.NumBooksBidded;
                won = players[0].NumBooksWon + players[1].NumBooksWon;
                // diff counts the books over six. For example, 9 books won gives 3.
                diff = won - 6;
                biddersTeamBoston = (diff == 7);
                // Making the bid scores the full surplus, and falling short loses the bid. For
                // example, a bid of 4 with 9 books gives -4, while 11 books gives +5.
                biddersTeamScoreAdded = (diff >= bidded ? diff : -bidded );

                // A bid with no suit doubles the result, whether it is a gain or a loss: -4
                // becomes -8.
                if (bidInterface.GetBidSuit() == BidType.None)
                    biddersTeamScoreAdded *= 2;

                // Add to both players on bidding team
                players[0].AddTeamScore(biddersTeamScoreAdded);
                players[1].AddTeamScore(biddersTeamScoreAdded);
            }
            else // Other team
            {
                won = players[2].NumBooksWon + players[3].NumBooksWon;
                diff = won - 6;
                otherTeamBoston = (diff == 7);

                // The other pair has no bid to miss, so it scores only a positive surplus. Seven
                // books gives +1, and six or fewer gives nothing.
                if (diff > 0)
                {
                    otherTeamScoreAdded = diff;

                    // Add to both players on other team
                    players[2].AddTeamScore(otherTeamScoreAdded);
                    players[3].AddTeamScore(otherTeamScoreAdded);
                }
            }
        }

        //----------------------------------------------------------------------
        public void GetGameWinners(out Player winner1, out Player winner2)
        {
            // A win gives the bidding pair, and a loss (at -7, or the other pair at 7) gives the
            // other pair. Both outputs are null while the game goes on.
            if (GameWonByBidders)
            {
                winner1 = players[0];
                winner2 = players[1];
            }
            else if (GameLostByBidders)
            {
                winner1 = players[2];
                winner2 = players[3];
            }
            else
            {
                winner1 = winner2 = null;
            }
        }

        //----------------------------------------------------------------------
        public bool Update(float dt)
        {
            // Transitions depend on the phase at the start of the frame, while the easing uses the
            // new phase.
            float prevPhase = phase;
            phase += dt;

            // Before 3.5 nothing here moves. Draw positions the message from phase alone.
            if (prevPhase >= PhaseDeploySummary)
            {
                if (prevPhase < PhaseEndDeploySummary)
                {
                    // The frame that crosses 4.1 snaps the panel exactly into place instead of
                    // using an eased factor past 1.
                    if (phase >= PhaseEndDeploySummary)
                        posSummary = deployedPosSummary;
                    else
                        posSummary = retractedPosSummary +
                            GetAnimFactorWithAcc(PhaseDeploySummary, PhaseEndDeploySummary) *
                                (deployedPosSummary - retractedPosSummary);
                }
                else if (prevPhase < PhaseRetractSummary)
                {
                    // Summary stays deployed
                }
                else
                {
                    // Returning false tells the caller the sequence is over. The panel keeps its
                    // last eased position.
                    if (phase >= PhaseEnd)
                        return false;

                    posSummary = deployedPosSummary +
                        GetAnimFactorWithAcc(PhaseRetractSummary, PhaseEnd) *
                            (retractedPosSummary - deployedPosSummary);
                }
            }

            return true;
        }

        public void Draw(IGraphicsAccess ga)
        {
            SpriteFont font = ga.GameFont;
            const float MessageTextSize = .8f;

            string str;
            string str2;
            Color col; // message color

            // The message is drawn until 3.5, and the summary panel from then on.
            if (phase < PhaseDeploySummary) // so, still within the fly and halt phases
            {
                // fly
                float factor; 
                // The eased factor runs from 0 to 1 during the fly and stays at 1 through the
                // hold.
                if (phase < PhaseTextEndFly)
                    factor = GetAnimFactorWithAcc(PhaseTextStartFly, PhaseTextEndFly);
                else
                    factor = 1;

                // compute message
                str = "Team " + biddersTeamNumber;
                // The game result takes precedence. Only when the game goes on does the round
                // outcome choose the words and color.
                if (GameWonByBidders)
                {
                    str2 = "Won the Game!";
                    col = TxtColorMessageGood;
                }
                else if (GameLostByBidders)
                {
                    str2 = "Lost the Game!";
                    col = TxtColorBad;
                }
                else
                {
                    // A negative addition means the bidders were set. If the other pair also won
                    // every book, the message names that pair instead.
                    if (biddersTeamScoreAdded < 0)
                    {
                        if (!otherTeamBoston)
                        {
                            // Bidding team got SET!
                            str2 = "was SET!";
                            col = TxtColorBad;
                        }
                        else
                        {
                            // Bidding team got SET but the other bid BOSTON!
                            str = "Team " + (biddersTeamNumber == 1 ? "2" : "1");
                            str2 = "ran BOSTON!";
                            col = TxtColorMessageGood;
                        }
                    }
                    else
                    {
                        // Bidding team won
                        if (!biddersTeamBoston)
                            str2 = "Made the Bid!";
                        else
                            str2 = "ran BOSTON!";
                        
                        col = TxtColorMessageGood;
                    }
                }

                // compute centers
                Vector2 center = players[0].GetPicPos();
                // The first line moves from players[0]'s picture to 15 above screen center as the
                // factor rises, and its size grows from 0 to 0.8. At factor 0.5 it is halfway
                // there at size 0.4.
                center.X += factor * (Resolution.VirtWidthOver2 - center.X);
                center.Y += factor * ((Resolution.VirtHeightOver2 - YMessageOffset) - center.Y);
                Useful.DrawStringCentered(ga, str, font, center.X, center.Y, MessageTextSize * factor, col);

                // The second line does the same from players[1]'s picture to 15 below center.
                center = players[1].GetPicPos();
                center.X += factor * (Resolution.VirtWidthOver2 - center.X);
                center.Y += factor * ((Resolution.VirtHeightOver2 + YMessageOffset) - center.Y);
                Useful.DrawStringCentered(ga, str2, font, center.X, center.Y, MessageTextSize * factor, col);
            }
            else // we're over, so draw summary panel
            {
                Texture2D texAtlas = AssetsLibrary.GetTexture(AssetsLibrary.Textures.SummaryPanelBW);

                ga.SpriteBatch.Draw(texAtlas, posSummary, SummaryRct, Color.White, 0, Vector2.Zero, 1, SpriteEffects.None, 0);

                // Starting at the panel's top center, the negative team number makes DrawTeam
                // title this block as the bid winners.
                Vector2 pos = new Vector2(posSummary.X + SummaryWidthOver2, posSummary.Y);
                DrawTeam(ga, pos.X, pos.Y, -biddersTeamNumber);
                // The Bid label sits 260 left of center at Y 145, and its value sits 30 lower at
                // 175.
                pos.X -= XBidAndOutcomeOffset;
                pos.Y += YBidAndOutcome - YBidAndOutcomeOffset;

                Useful.DrawStringCentered(ga, "Bid:", font, pos, MessageTextSize, TxtColorDarker);
                BidType bidTricks, bidSuit;
                players[0].BidInterface.GetBids(out bidTricks, out bidSuit);
                pos.Y += 2 * YBidAndOutcomeOffset;
                // The trick count prints as the BidType's numeric value. Any suit other than
                // Downtown or Uptown prints as None.
                Useful.DrawStringCentered(ga, String.Format("{0} {1}", (int)bidTricks, ((bidSuit == BidType.DirDowntown) ? Resources.Downtown :
                    ((bidSuit == BidType.DirUptown) ? Resources.Uptown : "None"))), font, pos, MessageTextSize, TxtColorDarker);
                // Moving 520 right places the outcome value 260 right of center at 175, with its
                // label back up at 145.
                pos.X += (2 * XBidAndOutcomeOffset);
                
                if (biddersTeamScoreAdded < 0)
                    Useful.DrawStringCentered(ga, "SET", font, pos, MessageTextSize, TxtColorBad);
                else if (!biddersTeamBoston)
                    Useful.DrawStringCentered(ga, "Made Bid", font, pos, MessageTextSize, TxtColorGood);
                else
                    Useful.DrawStringCentered(ga, "BOSTON", font, pos, MessageTextSize, TxtColorGood);

                pos.Y -= 2 * YBidAndOutcomeOffset;
                Useful.DrawStringCentered(ga, "Outcome:", font, pos, MessageTextSize, TxtColorDarker);

                // c = 1 and 2 give i = -1 and +1, placing team 1 left and team 2 right of center.
                for (int c = 1; c <= 2; c++)
                {
                    int i = (c * 2) - 3;

                    DrawTeam(ga, posSummary.X + SummaryWidthOver2 + (i * XTeamsOffset), posSummary.Y + YInc, c);

                    // Slot 0 carries the bidding pair's total and slot 2 the other pair's, since
                    // partners always receive the same additions.
                    int score = (c == biddersTeamNumber) ? players[0].TeamScore : players[2].TeamScore;

                    string str3;
                    // Any team at -7 or below is labeled LOSERS, and any team at 7 or above is
                    // labeled WINNERS.
                    if (score <= -TeamScoreWin)
                    {
                        str3 = "Score: {0} LOSERS!";
                        col = TxtColorBad;
                    }
                    else if (score >= TeamScoreWin)
                    {
                        str3 = "Score: {0} WINNERS!";
                        col = TxtColorGood;
                    }
                    else
                    {
                        str3 = "Score: {0}";
                        col = TxtColorDarker;
                    }
                    Useful.DrawStringCentered(ga, String.Format(str3, score), font,
                        new Vector2(posSummary.X + SummaryWidthOver2 + (i * XTeamsOffset), posSummary.Y + YTeamsScore),
                        1, col);
                }
            }
        }

        //----------------------------------------------------------------------
        private void DrawTeam(IGraphicsAccess ga, float xCenter, float yBase, int teamNumber)
        {
            SpriteFont font = ga.GameFont;

        // Sizes
            float entryTextSize = 0.6f;
            Color gamertagCol;

        // Write team name
            string str;
            // A negative number is only a title switch. For example, -2 prints "Bid Winners: Team
            // 2", then continues as team 2.
            if (teamNumber < 0)
            {
                teamNumber = -teamNumber;
                str = string.Format("Bid Winners: Team {0}", teamNumber);
            }
            else
            {
                str = string.Format("Team {0} Game Score", teamNumber);
            }

            Vector2 pos = new Vector2(xCenter, yBase + YFirstLabel);
            Useful.DrawStringCentered(ga, str, font, pos, entryTextSize, TxtColorLighter);

        // Display picture and gamertag
            int idx = (teamNumber == biddersTeamNumber ? 0 : 2);
            // idx picks slots 0 and 1 for the bidding team, or 2 and 3 otherwise. sign puts the
            // first player 80 to the left and the second 80 to the right.
            for (int c = 0; c < 2; c++)
            {
                Player player = players[c + idx];
                int sign = (2 * c) - 1;

                // Gamertags of players on this machine use the selected-entry color.
                gamertagCol = parent.IsPlayerLocal(player) ? GameScreen.SelectedEntryColor : TxtColorDarker;

                // Print pic's gamertag first
                str = player.Gamertag;
                pos = new Vector2(xCenter + (sign * XPicsOffset), yBase + YFirstGamertags);
                Useful.DrawStringToFit(ga, str, font, pos.X, pos.Y, entryTextSize, gamertagCol, WidthGamertags, true);

                // Draw a player picture backdrop at an offset
                pos = new Vector2(xCenter + (sign * XPicsOffset), yBase + YFirstPics);
                // The backdrop comes from the same atlas as the panel and is centered on pos
                // through its origin.
                Texture2D pic = AssetsLibrary.GetTexture(AssetsLibrary.Textures.SummaryPanelBW);
                ga.SpriteBatch.Draw(pic,
                    pos, PicBackRct, Color.White, 0, new Vector2(PicBackDimOver2, PicBackDimOver2), 1, SpriteEffects.None, 0);

                // Draw player's picture
                pic = player.GetGamerPicture();
                // Pictures of any size are scaled to 80x80 around their center. A 64-pixel-wide
                // picture gets scale 40/32 = 1.25.
                float picWidthOver2 = pic.Width / 2;
                float picHeightOver2 = pic.Height / 2;

                Vector2 scale = new Vector2(DimOver2PlayerPicture / picWidthOver2, DimOver2PlayerPicture / picHeightOver2);
                ga.SpriteBatch.Draw(pic,
                    pos, null, Color.White, 0, new Vector2(picWidthOver2, picHeightOver2), scale, SpriteEffects.None, 0);
            }
        }

        //----------------------------------------------------------------------
        private float GetAnimFactor(float startPhase, float endPhase)
        {
            // The factor is linear, giving 0 at startPhase and 1 at endPhase, and is not clamped.
            return (phase - startPhase) / (endPhase - startPhase);
        }

        //----------------------------------------------------------------------
        private float GetAnimFactorWithAcc(float startPhase, float endPhase)
        {
            // The linear factor is eased with a cosine, so motion starts and ends slowly. A linear
            // 0 gives 0, 0.25 gives about 0.146, 0.5 gives 0.5, and 1 gives 1.
            float factorCosinus = GetAnimFactor(startPhase, endPhase);
            float angle = (1 - factorCosinus) * (float)Math.PI;

            return (float)((1d + Math.Cos(angle)) / 2d);
        }
    }
}
