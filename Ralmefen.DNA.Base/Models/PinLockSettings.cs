/*
 * Holds three integer lock settings: idle time, retry limit and lock time.
 */
namespace Ralmefen.DNA.Base.Models
{
    public class PinLockSettings
    {
        public int IdleTime { get; set; }

        public int MaxRetries { get; set; }

        public int PinLockTime { get; set; }
    }
}
