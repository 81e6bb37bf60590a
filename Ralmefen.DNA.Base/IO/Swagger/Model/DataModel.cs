using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IO.Swagger.Model
{
    /// <summary>
    /// Defines AuthMethod
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AuthMethodEnum
    {
        /// <summary>
        /// Enum OTP for value: OTP
        /// </summary>
        [EnumMember(Value = "OTP")]
        OTP = 1,
        /// <summary>
        /// Enum GRIDoS for value: GRIDoS
        /// </summary>
        [EnumMember(Value = "GRIDoS")]
        GRIDoS = 2,
        /// <summary>
        /// Enum OTPoD for value: OTPoD
        /// </summary>
        [EnumMember(Value = "OTPoD")]
        OTPoD = 3,
        /// <summary>
        /// Enum GRID for value: GRID
        /// </summary>
        [EnumMember(Value = "GRID")]
        GRID = 4,
        /// <summary>
        /// Enum KSBIO for value: KSBIO
        /// </summary>
        [EnumMember(Value = "KSBIO")]
        KSBIO = 5,
        /// <summary>
        /// Enum PCDNA for value: PCDNA
        /// </summary>
        [EnumMember(Value = "PCDNA")]
        PCDNA = 6,
        /// <summary>
        /// Enum MOBDNA for value: MOBDNA
        /// </summary>
        [EnumMember(Value = "MOBDNA")]
        MOBDNA = 7,
        /// <summary>
        /// Enum FDDNA for value: FDDNA
        /// </summary>
        [EnumMember(Value = "FDDNA")]
        FDDNA = 8,
        /// <summary>
        /// Enum FPR for value: FPR
        /// </summary>
        [EnumMember(Value = "FPR")]
        FPR = 9,
        /// <summary>
        /// Enum VPR for value: VPR
        /// </summary>
        [EnumMember(Value = "VPR")]
        VPR = 10,
        /// <summary>
        /// Enum CERT for value: CERT
        /// </summary>
        [EnumMember(Value = "CERT")]
        CERT = 11,
        /// <summary>
        /// Enum SPASS for value: SPASS
        /// </summary>
        [EnumMember(Value = "SPASS")]
        SPASS = 12,
        /// <summary>
        /// Enum ECODE for value: ECODE
        /// </summary>
        [EnumMember(Value = "ECODE")]
        ECODE = 13,
        /// <summary>
        /// Enum QNA for value: QNA
        /// </summary>
        [EnumMember(Value = "QNA")]
        QNA = 14,
        /// <summary>
        /// Enum SSTP for value: SSTP
        /// </summary>
        [EnumMember(Value = "SSTP")]
        SSTP = 15,
        /// <summary>
        /// Enum OOBA for value: OOBA
        /// </summary>
        [EnumMember(Value = "OOBA")]
        OOBA = 16,
        /// <summary>
        /// Enum OOBA_SMS for value: OOBA_SMS
        /// </summary>
        [EnumMember(Value = "OOBA_SMS")]
        OOBA_SMS = 17,
        /// <summary>
        /// Enum OOBA_CALL for value: OOBA_CALL
        /// </summary>
        [EnumMember(Value = "OOBA_CALL")]
        OOBA_CALL = 18,
        /// <summary>
        /// Enum CNR for value: CNR
        /// </summary>
        [EnumMember(Value = "CNR")]
        CNR = 19,
        /// <summary>
        /// Enum WINAUTH for value: WINAUTH
        /// </summary>
        [EnumMember(Value = "WINAUTH")]
        WINAUTH = 20,
        /// <summary>
        /// Enum ACCESS_CARD for value: ACCESS_CARD
        /// </summary>
        [EnumMember(Value = "ACCESS_CARD")]
        ACCESS_CARD = 21,
        /// <summary>
        /// Enum U2F for value: U2F
        /// </summary>
        [EnumMember(Value = "U2F")]
        U2F = 22,
        /// <summary>
        /// Enum TOKEN_PIN for value: TOKEN_PIN
        /// </summary>
        [EnumMember(Value = "TOKEN_PIN")]
        TOKEN_PIN = 23,
        /// <summary>
        /// Enum SPASS_OTP for value: SPASS_OTP
        /// </summary>
        [EnumMember(Value = "SPASS_OTP")]
        SPASS_OTP = 24,
        /// <summary>
        /// Enum OTP_SPASS for value: OTP_SPASS
        /// </summary>
        [EnumMember(Value = "OTP_SPASS")]
        OTP_SPASS = 25,
        /// <summary>
        /// Enum SPASS_OTPod for value: SPASS_OTPod
        /// </summary>
        [EnumMember(Value = "SPASS_OTPod")]
        SPASS_OTPod = 26,
        /// <summary>
        /// Enum OTPod_SPASS for value: OTPod_SPASS
        /// </summary>
        [EnumMember(Value = "OTPod_SPASS")]
        OTPod_SPASS = 27,
        /// <summary>
        /// Enum SPASS_GRID for value: SPASS_GRID
        /// </summary>
        [EnumMember(Value = "SPASS_GRID")]
        SPASS_GRID = 28,
        /// <summary>
        /// Enum GRID_SPASS for value: GRID_SPASS
        /// </summary>
        [EnumMember(Value = "GRID_SPASS")]
        GRID_SPASS = 29,
        /// <summary>
        /// Enum MAC_ADDRESS for value: MAC_ADDRESS
        /// </summary>
        [EnumMember(Value = "MAC_ADDRESS")]
        MAC_ADDRESS = 30,
        /// <summary>
        /// Enum PCDNA_DNA for value: PCDNA_DNA
        /// </summary>
        [EnumMember(Value = "PCDNA_DNA")]
        PCDNA_DNA = 31,
        /// <summary>
        /// Enum OTP_DNA for value: OTP_DNA
        /// </summary>
        [EnumMember(Value = "OTP_DNA")]
        OTP_DNA = 32,
        /// <summary>
        /// Enum AUTHZ_CODE for value: AUTHZ_CODE
        /// </summary>
        [EnumMember(Value = "AUTHZ_CODE")]
        AUTHZ_CODE = 33,
        /// <summary>
        /// Enum SCOOKIE for value: SCOOKIE
        /// </summary>
        [EnumMember(Value = "SCOOKIE")]
        SCOOKIE = 34,
        /// <summary>
        /// Enum IEEE_802_1X for value: IEEE_802_1X
        /// </summary>
        [EnumMember(Value = "IEEE_802_1X")]
        IEEE_802_1X = 35,
        /// <summary>
        /// Enum CONFIRM for value: CONFIRM
        /// </summary>
        [EnumMember(Value = "CONFIRM")]
        CONFIRM = 36,
        /// <summary>
        /// Enum LOCAL_AUTH for value: LOCAL_AUTH
        /// </summary>
        [EnumMember(Value = "LOCAL_AUTH")]
        LOCAL_AUTH = 37,
        /// <summary>
        /// Enum FGP for value: FGP
        /// </summary>
        [EnumMember(Value = "FGP")]
        FGP = 38,
        /// <summary>
        /// Enum DEVICE_CERT for value: DEVICE_CERT
        /// </summary>
        [EnumMember(Value = "DEVICE_CERT")]
        DEVICE_CERT = 39,
        /// <summary>
        /// Enum FIDO2 for value: FIDO2
        /// </summary>
        [EnumMember(Value = "FIDO2")]
        FIDO2 = 40,
        /// <summary>
        /// Enum GridPocketId for value: GridPocketId (named by the client's views)
        /// </summary>
        [EnumMember(Value = "GridPocketId")]
        GridPocketId = 41
    }

    /// <summary>
    /// Defines MessageChannel
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MessageChannelEnum
    {
        /// <summary>
        /// Enum SMS for value: SMS
        /// </summary>
        [EnumMember(Value = "SMS")]
        SMS = 1,
        /// <summary>
        /// Enum TELEPHONE for value: TELEPHONE
        /// </summary>
        [EnumMember(Value = "TELEPHONE")]
        TELEPHONE = 2,
        /// <summary>
        /// Enum EMAIL for value: EMAIL
        /// </summary>
        [EnumMember(Value = "EMAIL")]
        EMAIL = 3,
        /// <summary>
        /// Enum TWITTER for value: TWITTER
        /// </summary>
        [EnumMember(Value = "TWITTER")]
        TWITTER = 4,
        /// <summary>
        /// Enum PERSONAL_EMAIL for value: PERSONAL_EMAIL
        /// </summary>
        [EnumMember(Value = "PERSONAL_EMAIL")]
        PERSONAL_EMAIL = 5,
        /// <summary>
        /// Enum PERSONAL_MOBILE for value: PERSONAL_MOBILE
        /// </summary>
        [EnumMember(Value = "PERSONAL_MOBILE")]
        PERSONAL_MOBILE = 6,
        /// <summary>
        /// Enum PERSONAL_TELEPHONE for value: PERSONAL_TELEPHONE
        /// </summary>
        [EnumMember(Value = "PERSONAL_TELEPHONE")]
        PERSONAL_TELEPHONE = 7,
        /// <summary>
        /// Enum VOICE for value: VOICE
        /// </summary>
        [EnumMember(Value = "VOICE")]
        VOICE = 8
    }
}
