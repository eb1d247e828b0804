using Baserow.Net.Abstractions;
using Baserow.Net.Services;
using Baserow.Net.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace Baserow.Net.Extension
{
    /// <summary>
    /// Both AddBaserow overloads register the same three services. The only difference is whether
    /// the two typed clients get a BaseAddress.
    /// </summary>
    public static class BaserowServiceExtensions
    {
        /// <summary>
        /// Adds Baserow services to the dependency injection container using default configuration.
        /// </summary>
        /// <param name="services">The service collection to configure</param>
        /// <returns>The updated service collection</returns>
        /// <remarks>
        /// <para>
        /// This method registers Baserow services without configuring a base URL. This is suitable
        /// if you will configure the HttpClient elsewhere in your application.
        /// </para>
        /// <para>
        /// The field mapper service (IBaserowFieldMapper) is also registered automatically with a singleton lifetime.
        /// </para>
        /// <example>
        /// <code>
        /// services.AddBaserow();
        /// </code>
        /// </example>
        /// </remarks>
        public static IServiceCollection AddBaserow(this IServiceCollection services)
        {
            // Register the Baserow client
            services.AddHttpClient<IBaserowService, BaserowService>();

            //Register the admin client
            services.AddHttpClient<AdminBaserowService>();

            // Register the field mapper
            services.AddSingleton<IBaserowFieldMapper, BaserowFieldMapper>();

            // Calling AddBaserow more than once adds duplicate descriptors. Resolving a single
            // IBaserowFieldMapper returns the last one registered.
            return services;
        }

        /// <summary>
        /// Adds Baserow services to the dependency injection container with a specified base URL.
        /// </summary>
        /// <param name="services">The service collection to configure</param>
        /// <param name="baseUrl">The base URL for the Baserow API</param>
        /// <returns>The updated service collection</returns>
        /// <remarks>
        /// <para>
        /// This method registers Baserow services and configures the HTTP client with the specified base URL.
        /// This is the preferred method when using the library with custom configuration, as it ensures
        /// the client is properly configured from the start.
        /// </para>
        /// <para>
        /// The field mapper service (IBaserowFieldMapper) is also registered automatically with a singleton lifetime.
        /// </para>
        /// <example>
        /// <code>
        /// // Register with a specific Baserow instance URL
        /// services.AddBaserow("https://your-instance.example/api/");
        /// </code>
        /// </example>
        /// </remarks>
        /// <exception cref="ArgumentException">Thrown when baseUrl is null or empty</exception>
        public static IServiceCollection AddBaserow(this IServiceCollection services, string baseUrl)
        {
            // Blank input is rejected here with ArgumentException. A non-blank but malformed URL
            // passes this check and throws UriFormatException only later, inside the configure
            // delegates.
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("Base URL cannot be null or empty", nameof(baseUrl));

            // Register the Baserow client with custom base URL
            services.AddHttpClient<IBaserowService, BaserowService>(client =>
            {
                client.BaseAddress = new Uri(baseUrl);
            });

            // Register the admin client with the same base URL
            services.AddHttpClient<AdminBaserowService>(client =>
            {
                // The admin client keeps its own separate configuration. Changing the URL handling
                // above does not affect it unless it is changed here too.
                client.BaseAddress = new Uri(baseUrl);
            });

            // Register the field mapper
            services.AddSingleton<IBaserowFieldMapper, BaserowFieldMapper>();

            return services;
        }

        #region Obsolete Methods - Maintained for backward compatibility

        /// <summary>
        /// Adds Baserow services to the dependency injection container.
        /// </summary>
        /// <param name="services">The service collection to add services to</param>
        /// <returns>The service collection for chaining</returns>
        [Obsolete("Use AddBaserow() instead. This method will be removed in a future version.")]
        public static IServiceCollection AddBaserowServices(this IServiceCollection services)
        {
            // Forwards unchanged, so behaviour stays identical to AddBaserow().
            return services.AddBaserow();
        }

        /// <summary>
        /// Adds Baserow services to the dependency injection container with a specified base URL.
        /// </summary>
        /// <param name="services">The service collection to add services to</param>
        /// <param name="baseUrl">The base URL for the Baserow API</param>
        /// <returns>The service collection for chaining</returns>
        [Obsolete("Use AddBaserow(string baseUrl) instead. This method will be removed in a future version.")]
        public static IServiceCollection AddBaserowServices(this IServiceCollection services, string baseUrl)
        {
            // Forwards unchanged, including the ArgumentException on a blank URL.
            return services.AddBaserow(baseUrl);
        }

        /// <summary>
        /// Adds the field mapper service for strongly-typed row conversions.
        /// </summary>
        /// <param name="services">The service collection to add services to</param>
        /// <returns>The service collection for chaining</returns>
        [Obsolete("Use AddBaserow() instead - BaserowFieldMapper is now included automatically. This method will be removed in a future version.")]
        public static IServiceCollection AddBaserowFieldMapper(this IServiceCollection services)
        {
            // After AddBaserow this adds a second descriptor of the same type. A single resolve
            // returns the last one, and both are BaserowFieldMapper.
            services.AddSingleton<IBaserowFieldMapper, BaserowFieldMapper>();
            return services;
        }

        #endregion
    }
}
