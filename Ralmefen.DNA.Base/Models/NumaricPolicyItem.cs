/*
 * Pairs an id and a name with one integer value.
 */
namespace Ralmefen.DNA.Base.Models
{
    public class NumaricPolicyItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public int Number { get; set; }
    }
}
