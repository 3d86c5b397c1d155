/*
 * Holds one high-score entry: player name, score, date and level, as plain settable properties.
 */
using System;

namespace Jewel.Components
{
    public class Highscore
    {
        public string Username { get; set; }
        public int Score { get; set; }
        public DateTime Date { get; set; }
        public int Level { get; set; }
        public Highscore()
        {
            return;
        }
    }
}
