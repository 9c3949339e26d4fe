using System;
namespace MelveVo.Plugin.Payments.PayPalFastlane.Services
{
    /// <summary>
    /// Represents a PayPal API exception
    /// </summary>
    public class PayPalApiException : Exception
    {
        #region Ctor

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="responseContent">Api response content</param>
        public PayPalApiException(string message, string responseContent) : base(message)
        {
            ResponseContent = responseContent;
        }

        #endregion

        #region Properties

        public string ResponseContent { get; }

        #endregion
    }
}
