using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DalvaNo.HtmlArk.Extensions
{
    /// <summary>
    /// Extensions for .NET service collections.
    /// </summary>
    public static class HtmlArkServiceCollectionExtensions
    {
        /// <summary>
        /// Adds <see cref="IHtmlArchiver"/> as a singleton service of the .NET service collection, if it
        /// has not been already registered.
        /// </summary>
        /// <param name="services">A collection of service descriptors.</param>
        /// <returns>Provided service collection after the operation.</returns>
        public static IServiceCollection AddHtmlArchiver(this IServiceCollection services)
        {
            // TryAdd keeps any existing registration, so calling this twice, or after a custom
            // registration, changes nothing.
            services.TryAddSingleton<IHtmlArchiver, HtmlArchiver>();
            return services;
        }
    }
}
