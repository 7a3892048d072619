/*
 * Registers the static info retrievers with dependency injection.
 */
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Api.Services.StaticInfoRetriever;

namespace LorviRio.MgmtTool.Api.Extensions
{
    public static class StaticInfoRetrieverExtensions
    {
        /// <summary>
        /// Registers five singleton implementations of one interface. Resolving
        /// IEnumerable&lt;IStaticInfoRetriever&gt; yields all five in this order, while resolving a
        /// single IStaticInfoRetriever yields the last one registered, WlanIpRetriever.
        /// </summary>
        public static void AddStaticInfoRetrievers(this IServiceCollection services)
        {
            services.AddSingleton<IStaticInfoRetriever, MacAddressRetriever>();
            services.AddSingleton<IStaticInfoRetriever, BuildNumberRetriever>();
            services.AddSingleton<IStaticInfoRetriever, ActionRequirementRetriever>();
            services.AddSingleton<IStaticInfoRetriever, HdmiAutoOffRetriever>();
            services.AddSingleton<IStaticInfoRetriever, WlanIpRetriever>();
        }
    }
}
