/*
 * Declares an internal class whose only method, Test, does nothing.
 */
namespace DNAService.DCS
{
    class DCSService
    {
        public void Test()
        {

        }
    }
}
