namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// One page of the tutorial; IsEndItem marks the last page.
    /// </summary>
    public class TutorialItem
    {
        /// <summary>
        /// Index of session 1,2,3,...,n
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// Title text
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Description text
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Image name with .file format
        /// </summary>
        public string Image { get; set; }
        /// <summary>
        /// Set this value to true for end item
        /// </summary>
        public bool IsEndItem { get; set; }
    }
}
