namespace Ralmefen.DNA.Base.Models
{
    public enum DeviceType
    {
        IOS,
        Android
    }

    public enum PushType
    {
        WebRequestGet,
        WebRequestPost
    }

    public enum EventTypeEnum
    {
        UserSync,
        TokenDelete
    }

    public enum SelectLevels
    {
        None
    }

    public enum PolicyImpromentAction
    {
        SetupLocalAuth,
        UpdatePIN,
        ActivateLocalAuth
    }

    /// <summary>
    /// Named by the view models (using alias); no member is read.
    /// </summary>
    public class FidoPreAuthRequest
    {
    }

    /// <summary>
    /// Check/train state of a fingerprint token: the fingers trained so far.
    /// </summary>
    public class FingerprintToken
    {
        [Newtonsoft.Json.JsonProperty("fingers")]
        public System.Collections.Generic.List<IO.Swagger.Model.FingerprintToken.Finger> Fingers { get; set; }
    }
}
