/*
 * Holds a fixed list of USB vendor and product ID pairs used to recognise FIDO tokens.
 */
using System.Collections.Generic;
using Ralmefen.DNA.Common;

namespace Ralmefen.DNA.Base.Helpers
{
    /// <summary>
    /// The last entry sets only VendorId, so its ProductId keeps whatever default FidoProduct gives
    /// it.
    /// </summary>
    public static class FidoHelper
    {
        /// <summary>
        /// Holds a list of vendor IDs,Product IDs of FIDO tokens
        /// </summary>
        public static readonly List<FidoProduct> FidoProducts = new List<FidoProduct>
        {
            new FidoProduct
            { VendorId = 0x096E, ProductId = 0x0859 },

            new FidoProduct
            { VendorId = 0x2581, ProductId = 0xF1D0 },

            new FidoProduct
            { VendorId = 0x1050, ProductId = 0x0402 },

            new FidoProduct
            { VendorId = 0x1050}
        };
    }
}
