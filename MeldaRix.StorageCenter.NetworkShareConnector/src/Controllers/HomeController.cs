/*
 * Answers a GET on the site root with a fixed, small HTML page naming the connector.
 */
using MeldaRix.StorageCenter.Web.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    [ApiController]
    public class HomeController
    {
        /// <summary>
        /// Takes no input and returns the same markup on every call.
        /// </summary>
        [HttpGet]
        [Route("~/")]
        public IResult Index()
            => ApiResult.Html("<html><body>CifsConnector</body></html>");
    }
}
