using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.Base.Services
{
    /// <summary>
    /// Push (Firebase) service. A desktop has no push service: logon requests arrive over the
    /// websocket channel, so there is nothing to do here.
    /// </summary>
    public class FirebaseService : IFirebaseService
    {
    }
}
