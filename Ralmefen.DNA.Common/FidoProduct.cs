/*
 * Pairs a 16-bit vendor ID with a 16-bit product ID.
 */
namespace Ralmefen.DNA.Common
{
    public class FidoProduct
    {
        public ushort VendorId { get; set; }
        public ushort ProductId { get; set; }

    }

}
