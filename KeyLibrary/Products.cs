namespace KeyLibrary
{
    /// <summary>
    /// The vendor's products, each named by a three-letter id. ProductCodes maps each one to the
    /// numeric codes that licence keys carry.
    /// </summary>
    public enum Products
    {
        SPV,
        SPA,
        SPP,
        STT,
        STP,
        SSC,
        LEN,
        PAS,
        SPX,
        CCP,
        JAV,
        RPP,
        SX2,
        VUE,
        VMS,
        VP6,
        SDA,
        AP6
    }
}
