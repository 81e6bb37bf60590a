// Namespaces that view models import with using directives but use no type of: other spellings
// of the utility namespace and names of parts that hold nothing the code calls.
namespace Ralmefen.DNA.Common.Utility
{
}

namespace Ralmefen.DNA.Base.Repository
{
}

namespace Ralmefen.DNA.Base.Resources
{
}

namespace Ralmefen.DNA.Base.Faults
{
}

namespace Ralmefen.DNA.Base.FIO
{
}

namespace Ralmefen.DNA.Base.Requests
{
}

namespace Ralmefen.DNA.Common.Exceptions
{
}

namespace Ralmefen.DNA.Common.Responses
{
}

namespace Ralmefen.DNA.Common.Logger
{
}
