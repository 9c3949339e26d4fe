namespace MelveVo.Plugin.Payments.PayPalFastlane;

#region Licensing

/// <summary>
///     License status
/// </summary>
public enum LicenseStatus
{
    Unregistered,
    Registered,
    /// <summary>
    /// Numbering skips 2 here, so BadProof through ContactToSupport become 4 to 7; inserting or
    /// reordering members shifts those values.
    /// </summary>
    Expired = 3,
    BadProof,
    BadSerialNumber,
    Development,
    ContactToSupport,
    TrialExpired = 8,
}

#endregion

/// <summary>
///     Represents transaction mode
/// </summary>
public enum TransactMode
{
    /// <summary>
    ///     Represents a value indicating that the payment processor will only authorize given transaction
    /// </summary>
    Authorize = 0,

    /// <summary>
    ///     Represents a value indicating that the payment processor will transmit funds from transaction
    ///     automatically
    /// </summary>
    AuthorizeAndCapture = 2
}
