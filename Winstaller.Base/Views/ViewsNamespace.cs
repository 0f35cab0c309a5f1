// Three step views import Winstaller.Base.Views. No type of this project lives there, and an empty
// declaration is enough to make the namespace exist within this compilation.
namespace Winstaller.Base.Views
{
}
