using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Infrastructure;

public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute("Plugin.Misc.MelveVo.UKPostcodeLookup.Find",
            "Plugins/MelveVoUKPostcodeLookup/Find",
            new { controller = "UKPostcodeLookup", action = "Find" });

        endpointRouteBuilder.MapControllerRoute("Plugin.Misc.MelveVo.UKPostcodeLookup.Retrieve",
            "Plugins/MelveVoUKPostcodeLookup/Retrieve",
            new { controller = "UKPostcodeLookup", action = "Retrieve" });

        endpointRouteBuilder.MapControllerRoute("Plugin.Misc.MelveVo.UKPostcodeLookup.Configure",
            "Plugins/MelveVoUKPostcodeLookup/Configure",
            new { controller = "UKPostcodeLookupSettings", action = "Configure", area = "Admin" });
    }

    public int Priority => 0;
}
