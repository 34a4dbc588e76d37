// SedimentWeb.cs beside this file imports this namespace but uses nothing from it;
// it is declared here (empty) so that its using directive compiles.
namespace Brivatia.SedimentSculptors
{
}
