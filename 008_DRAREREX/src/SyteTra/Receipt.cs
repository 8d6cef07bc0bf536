/*
 * Holds receipt state: a set of unique sequence strings, a total kept as text, and a loyalty flag.
 */
using System.Collections.Generic;

namespace SyteTra
{
    class Receipt
    {
        public Receipt()
        {
            // Starts the set empty, so adding needs no null check.
            Sequenses = new HashSet<string>();
        }

        public HashSet<string> Sequenses { get; set; }
        public string TotalProcessed { get; set; }
        public bool LoyaltyProgramProcessed { get; set; }
    }
}
