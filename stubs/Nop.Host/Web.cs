// Stands in for the e-commerce host program (Nop.Web, Nop.Web.Framework): only the members that the plug-in calls.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Customers;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Controllers
{
    public abstract class BasePublicController : Controller
    {
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Nop.Web.Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : Controller
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public class SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model)
            => Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Picks the action whose named submit button is in the posted form.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>The host's permission check: only an administrator may pass.</summary>
    public class CheckPermissionAttribute : ActionFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) => PermissionSystemName = permissionSystemName;

        public string PermissionSystemName { get; }

        /// <summary>
        /// Any administrator passes, whatever PermissionSystemName holds, because the name is never
        /// checked. nopCommerce checks whether the customer's roles grant that specific permission.
        /// </summary>
        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var services = context.HttpContext.RequestServices;
            var customer = await services.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            if (customer == null || !await services.GetRequiredService<ICustomerService>().IsAdminAsync(customer))
            {
                context.Result = new StatusCodeResult(403);
                return;
            }
            await next();
        }
    }

    /// <summary>The host closes the store to visitors here; this host's store is always open.</summary>
    public class CheckAccessPublicStoreAttribute : ActionFilterAttribute
    {
        public CheckAccessPublicStoreAttribute(bool ignore = false) => IgnoreFilter = ignore;
        public bool IgnoreFilter { get; }
    }

    /// <summary>The host redirects to a language URL here; this host has one language.</summary>
    public class CheckLanguageSeoCodeAttribute : ActionFilterAttribute
    {
        public CheckLanguageSeoCodeAttribute(bool ignore = false) => IgnoreFilter = ignore;
        public bool IgnoreFilter { get; }
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public const string OpcContentBefore = "opc_content_before";
        public const string OpcContentAfter = "opc_content_after";
        public const string CheckoutBillingAddressBottom = "checkout_billing_address_bottom";
        public const string CheckoutShippingAddressBottom = "checkout_shipping_address_bottom";
        public const string OpCheckoutBillingAddressBottom = "op_checkout_billing_address_bottom";
        public const string OpCheckoutShippingAddressBottom = "op_checkout_shipping_address_bottom";
        public const string RegisterBottom = "register_bottom";
        public const string CustomerInfoBottom = "customer_info_bottom";
        public const string AddressBottom = "address_bottom";
    }

    public static class AdminWidgetZones
    {
        public const string OrderAddressDetailsBottom = "admin_order_address_details_bottom";
        public const string CustomerAddressDetailsBottom = "admin_customer_address_details_bottom";
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>
        /// The host sets its proxy here. This host sends the requests to the address in the setting
        /// "ProviderProxy:Url" (the local fake provider server), keeping each request's path and query.
        /// </summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder builder)
            => builder.AddHttpMessageHandler(services => new RedirectHandler(services.GetRequiredService<IConfiguration>()["ProviderProxy:Url"]));

        private sealed class RedirectHandler : DelegatingHandler
        {
            private readonly string _url;

            public RedirectHandler(string url) => _url = url;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (!string.IsNullOrEmpty(_url))
                    request.RequestUri = new Uri(new Uri(_url), request.RequestUri!.PathAndQuery);
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the locale resources.</summary>
    public class NopResourceDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName
            => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.WebOptimizer
{
    public interface INopAssetHelper
    {
    }

    /// <summary>The host's plain asset helper, used when bundling is off.</summary>
    public class NopDefaultAssetHelper : INopAssetHelper
    {
    }
}
