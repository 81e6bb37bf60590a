// Namespace named by the view models' using directives; no type of it is used.
namespace Ralmefen.DNA.Base.Exceptions
{
}
