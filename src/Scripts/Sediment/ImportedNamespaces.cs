// SedimentChunk.cs beside this file imports these namespaces but uses nothing from them;
// they are declared here (empty) so that its using directives compile.
namespace Brivatia.Fast
{
}

namespace BrivatiaSandbox.Sediment
{
}
