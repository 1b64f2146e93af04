using Microsoft.AspNetCore.Mvc;

namespace Mirivio.Web.Core.Controllers
{
    /// <summary>
    /// Base of the web products' API controllers.
    /// </summary>
    public abstract class BaseController : ControllerBase
    {
    }
}
