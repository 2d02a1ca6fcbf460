// Stands in for the e-commerce host program's pages that show the plug-in.
using MelveVo.Plugin.Misc.UKPostcodeLookup;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Controllers;

namespace ExampleHost.Controllers
{
    /// <summary>The storefront address page: an address form with the plug-in's widget zones.</summary>
    public class CustomerController : BasePublicController
    {
        public async Task<IActionResult> AddressEdit([FromServices] UKPostcodeLookupPlugin plugin)
            => View(await plugin.GetWidgetZonesAsync());
    }
}

namespace ExampleHost.Areas.Admin.Controllers
{
    public class HomeController : BaseAdminController
    {
        /// <summary>The admin system warnings: raises SystemWarningCreatedEvent and lists what the consumers add.</summary>
        public async Task<IActionResult> Warnings([FromServices] IEnumerable<IConsumer<SystemWarningCreatedEvent>> consumers)
        {
            var warnings = new SystemWarningCreatedEvent();
            foreach (var consumer in consumers)
                await consumer.HandleEventAsync(warnings);
            return View(warnings.SystemWarnings);
        }
    }
}
