/*
 * Holds an hour and minute pair, both starting at zero, with no range checks on either.
 */
namespace Timbrature.Models
{
    public class CustomOrario
    {

        private int ore;
        private int min;

        public CustomOrario() { ore = 0; min = 0; }

        public int Ore { get { return ore; } set { ore = value; } }

        public int Minuti { get { return min; } set { min = value; } }
    }
}
