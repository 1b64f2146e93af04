// Commands/Start.cs imports these namespaces of the product's hosting and installation code; it uses
// nothing of them, so here they are declared empty.
namespace Mirivio.Hosting.Exiting
{
}

namespace Mirivio.Install
{
}
