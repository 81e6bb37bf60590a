using System;

namespace Ralmefen.DNA.Base.Interfaces
{
    public interface IAccessCardService
    {
        /// <summary>
        /// Listens for a card and hands its (tag id, uuid) to the callback.
        /// </summary>
        void GetNFCCardId(Action<string, string> readNfcIdCallback);
        void StopNFCListening();
    }
}
