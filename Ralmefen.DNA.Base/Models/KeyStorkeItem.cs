/*
 * Records one keystroke event as three integers: time, mode and key.
 */
namespace Ralmefen.DNA.Base.Models
{
    public class KeyStorkeItem
    {
        public int Time { get; set; }

        public int Mode { get; set; }

        public int Key { get; set; }
    }
}
