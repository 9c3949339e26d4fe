using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Infrastructure.Cache
{
    public class ModelCacheEventConsumer
    {
        /// <summary>
        /// Key for Themes cache
        /// </summary>
        /// <remarks>
        /// {0} : themeName
        /// {1} : languagecode
        /// </remarks>
        public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";
        public static CacheKey THEMES_PATH_CacheKey => new CacheKey(THEMES_PATH);

        /// <summary>
        /// Key for Client Token cache
        /// </summary>
        /// <remarks>
        /// {0} : currentCustomerId
        /// {2} : currency
        /// {1} : paymentSettingsClientSecret
        /// {3} : paymentSettingsPayerActionEnabled
        /// </remarks>
        public const string CLIENT_TOKEN = "MelveVo.PayPalFastlane.ClientToken-{0}-{1}-{2}-{3}";
        public static CacheKey CLIENT_TOKEN_CacheKey => new CacheKey(CLIENT_TOKEN);

        /// <summary>
        /// Key for Access Token
        /// </summary>
        /// <remarks>
        /// {0} : currentCustomerId
        /// {1} : paymentSettings.ClientId
        /// {2} : paymentSettings.ClientSecret
        /// </remarks>
        public const string ACCESS_TOKEN = "MelveVo.PayPalFastlane.AccessToken-{0}-{1}-{2}";
        public static CacheKey ACCESS_TOKEN_CacheKey => new CacheKey(ACCESS_TOKEN);

        /// <summary>
        /// Key for shipping country cache
        /// </summary>
        public static string SHIPPING_COUNTRIES => NopEntityCacheDefaults<Country>.Prefix + $"MelveVo.Countries.ShippingAllowed";
        public static CacheKey SHIPPING_COUNTRIES_CacheKey => new CacheKey(SHIPPING_COUNTRIES);
    }
}
