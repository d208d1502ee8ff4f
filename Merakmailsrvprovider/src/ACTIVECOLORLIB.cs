namespace Merakmailsrvprovider {
    /// <summary>
    /// Each member has an explicit integer value, so reordering the members leaves every value
    /// unchanged.
    /// </summary>
    enum MerakListSource {
        ListFile = 0,
        Domain = 1,
        All = 2,
        DomainAdmins = 3,
        Admins = 4,
        ODBC = 5
    }
    /// <summary>
    /// Values start at zero, so default(MerakRespondType) is rNone.
    /// </summary>
    enum MerakRespondType {
        rNone = 0,
        rAll = 1,
        rOnce = 2,
        rPeriod = 3
    }
}
