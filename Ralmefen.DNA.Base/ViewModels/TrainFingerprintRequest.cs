// ReSharper disable InconsistentNaming
namespace Ralmefen.DNA.Base.ViewModels
{
    using System;
    using System.Linq;
    using System.Text;
    using Models;
    using Services;
    using IO.Swagger.Model.FingerprintToken;

    public class TrainFingerprintRequest
    {
        /// <summary>
        /// One finger that can be enrolled. CurrentStep counts the scans taken so far, compared
        /// against TotalSteps.
        /// </summary>
        public class Fingerprint
        {
            public string Name { get; set; }
            public string ResourceName { get; set; }
            public int CurrentStep { get; set; }

            public string DisplayName { get; set; }

            /// <summary>
            /// Uses DisplayName when it is set and not empty; otherwise falls back to Name.
            /// </summary>
            public string TrainingName
            {
                get
                {
                    if (!string.IsNullOrEmpty(DisplayName)) return DisplayName;
                    return Name;
                }
            }

            /// <summary>
            /// Returns a fresh instance with CurrentStep reset to 0, so progress is not written
            /// into the shared static Fingers entries. DisplayName is not copied, so the copy's
            /// TrainingName is Name.
            /// </summary>
            public Fingerprint GetCopy()
            {
                return new Fingerprint { CurrentStep = 0, Name = Name, ResourceName = ResourceName };
            }

            /// <summary>
            /// Looked up on every read, so it follows the current text resources.
            /// </summary>
            public string FingerDisplayName
            {
                get
                {
                    return TextProvider.GetValue(ResourceName);
                } 
            }
        }

        /// <summary>
        /// Static, shared table of the ten fingers, keyed by Name. Names must stay unique, because
        /// GetFingerprintGuideMessage looks them up with SingleOrDefault, which throws on
        /// duplicates. The elements are mutable, so callers should work on GetCopy results.
        /// </summary>
        public static readonly Fingerprint[] Fingers = new[]
        {
            new Fingerprint {Name = "L1", ResourceName = "left_thumb"},
            new Fingerprint {Name = "L2", ResourceName = "left_index"},
            new Fingerprint {Name = "L3", ResourceName = "left_middle"},
            new Fingerprint {Name = "L4", ResourceName = "left_ring"},
            new Fingerprint {Name = "L5", ResourceName = "left_little"},
            new Fingerprint {Name = "R1", ResourceName = "right_thumb"},
            new Fingerprint {Name = "R2", ResourceName = "right_index"},
            new Fingerprint {Name = "R3", ResourceName = "right_middle"},
            new Fingerprint {Name = "R4", ResourceName = "right_ring"},
            new Fingerprint {Name = "R5", ResourceName = "right_little"},
        };

        /// <summary>
        /// Builds the localized list of enrolled fingers in the order of trainedResult. For
        /// example, L2 and R1 give "left_index,right_thumb" resolved through TextProvider, joined
        /// by a comma with no space.
        /// </summary>
        public static string GetFingerprintGuideMessage(Finger[] trainedResult)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < trainedResult.Length; i++)
            {
                var finger = Fingers.SingleOrDefault(j => j.Name.Equals(trainedResult[i].Name));
                // A name not in Fingers is shown as the raw name rather than being dropped.
                if (finger == null)
                {
                    sb.Append(trainedResult[i].Name);
                }
                else
                {
                    sb.Append(TextProvider.GetValue(finger.ResourceName));
                }

                // Adds a separator only between items, so there is no trailing comma. An empty
                // array yields an empty list inside the message.
                if (i < trainedResult.Length - 1)
                {
                    sb.Append(",");
                }
            }
            return string.Format(TextProvider.GetValue("trained_fingers_are"), sb.ToString()) ?? "";
        }

        /// <summary>
        /// Enroll and training required
        /// </summary>
        public int MinFingersAllowed { get; set; }
        /// <summary>
        /// Total number of scans needed to capture per finger
        /// </summary>
        public int TotalSteps { get; set; }
        /// <summary>
        /// The account data below is carried with the request.
        /// </summary>
        public string Jwt { get; set; }
        /// <summary>
        /// Account Id
        /// </summary>
        public Guid AccountId { get; set; }
        /// <summary>
        /// Token Id 
        /// </summary>
        public string TokenId { get; set; }

        /// <summary>
        /// After fingerprint training is completed, does the user need to proceed to authorization?
        /// </summary>
        public bool AuthorizationRequired { get; set; }
        /// <summary>
        /// After fingerprint training is completed, does the user need to proceed tp SetupPIN?
        /// </summary>
        public bool PinSetupRequired { get; set; }
        /// <summary>
        /// After fingerprint training is completed, does the user need to proceed tp SMS code verify page?
        /// </summary>
        public bool RequestActivationCode { get; set; }

        /// <summary>
        /// After confirming the master pin code, send to the registered mobile
        /// </summary>
        public string ActivationCodeContactInfo { get; set; }

        /// <summary>
        /// When creating a pin code, if the minimum length of the pin code system
        /// </summary>
        public int MinPinLength { get; set; }
        /// <summary>
        /// When creating a pin code, PIN forward and backward numbers to limit the number of consecutive
        /// </summary>
        public int PinSequence { get; set; }
        /// <summary>
        /// Password in 0-100 Create a new password per master pin code password with the similarities that%, choosing to be higher than this ratio does not allow
        /// </summary>
        public int Similarity { get; set; }
        /// <summary>
        /// Creating pin code, is a combination of the options: English, Digital, All, and if this value then the pin code can only use the characters specified
        /// </summary>
        public string PinCharacters { get; set; }
        /// <summary>
        /// Create a new password, if master pin code history is 3 you should not use the last 3 pin codes.
        /// In other words, it can not use the same three generations of past
        /// </summary>
        public int PinHistory { get; set; }
        /// <summary> 
        /// Account password setting         
        /// </summary>         
        public AccountPreference AccountPreference { get; set; }
    }
}
// ReSharper restore InconsistentNaming
