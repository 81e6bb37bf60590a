/*
 * Records one policy action with its outcome, a message and whether it is required.
 */
namespace Ralmefen.DNA.Base.Models
{
    public class PolicyImprovementObject
    {
        public bool IsSuccess { get; set; }

        public PolicyImpromentAction PolicyImpromentAction { get; set; }

        public string Message { get; set; }

        public bool IsRequired { get; set; }
    }
}
