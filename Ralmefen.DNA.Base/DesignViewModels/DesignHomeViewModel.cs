/*
 * Empty design-time view model for the home screen; it holds no data.
 */
namespace Ralmefen.DNA.Base.DesignViewModels
{
    public class DesignHomeViewModel
    {
        public DesignHomeViewModel()
        {

        }
    }
}
