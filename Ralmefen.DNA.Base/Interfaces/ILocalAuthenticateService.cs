using System;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// The local authentications a device can offer; None (0) means none.
    /// </summary>
    public enum LocalAuthentications
    {
        None = 0,
        TouchId,
        FingerPrint,
        FaceId,
        Face,
        NoAuth,
        WindoowsHello
    }

    /// <summary>
    /// The device's own user check (biometrics, Windows Hello).
    /// </summary>
    public interface ILocalAuthenticateService
    {
        bool AuthenticateLocally(Action<bool> resultCallback);
        LocalAuthentications CanSupportAuthentication();
    }
}
