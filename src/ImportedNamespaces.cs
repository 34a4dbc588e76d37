// SedimentChunk and SedimentWeb import these namespaces but use nothing from them;
// they are declared here (empty) so that their using directives compile.
namespace Brivatia.Fast
{
}

namespace BrivatiaSandbox.Sediment
{
}

namespace Brivatia.SedimentSculptors
{
}
