/*
 * Holds one storage key name, dcs_connection_id, as a const.
 */
namespace Ralmefen.DNA.Common
{
    public class CommonDbConstants
    {
        public const string DcsConnectionid = "dcs_connection_id";
    }
}
