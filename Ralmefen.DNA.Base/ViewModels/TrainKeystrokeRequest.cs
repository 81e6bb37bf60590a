using System;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// What the keystroke training page needs about the token to train: the twin of
    /// TrainFingerprintRequest for keystroke tokens.
    /// </summary>
    public class TrainKeystrokeRequest
    {
        public string Jwt { get; set; }
        public Guid AccountId { get; set; }
        public string TokenId { get; set; }
        public string LoginName { get; set; }
        /// <summary>
        /// True when the samples are a login name with a password; false when a given phrase is
        /// typed.
        /// </summary>
        public bool IsPasswordMode { get; set; }
        public string PhraseText { get; set; }
        /// <summary>
        /// Samples the server wants, and samples it already holds.
        /// </summary>
        public int TotalSteps { get; set; }
        public int CurrentStep { get; set; }
    }
}
