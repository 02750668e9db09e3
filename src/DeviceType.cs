using System.ComponentModel;

namespace TALDEZA.LanteTro
{
    /// <summary>
    /// Defines device types
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// None is the default value (0), so an unset DeviceType reads as None.
        /// </summary>
        None,
    #region Cores
        Core,

        IoFrame,

        PageStation,

        TSC8,
        TSC7t,
        TSC7w,
        TSC3,
    #endregion
    #region Peripherals
        /// <summary>
        /// Members have no explicit values, so each value depends on position; inserting or
        /// reordering entries changes the numbers of all entries after it.
        /// </summary>
        TSC47G2,
        TSC55G2,
        TSC80G2,
        TSC116G2,
        DXAmp,
        Io1616,
        Io22,
        CXQAmp,
        DPAAmp,
        IoFrame8S,
        Io8Flex,
        NetworkCamera,
        IoUsbBridge,
        Io510i,
        Io110f,
        NV_32_H,
        NV_32_HD_DEPRECATED,
        DCIO,
        DCIOH,
        CMS5000,
        TSCG35,
        TSCG37,
        TSCG310,
        LCQLN,
        NV1_SMB,
        NV1_WP
        #endregion
    }

    /// <summary>
    /// Defines high availability roles for an advertisement type
    /// </summary>
    public enum RedundancyRole
    {
        /// <summary>
        /// Explicit values keep Primary at 0 and Backup at 1 regardless of member order.
        /// </summary>
        Primary = 0,
        Backup = 1
    }
    /// <summary>
    /// Defines high availability state for an advertisement type
    /// </summary>
    public enum RedundancyState
    {
        Active = 0,
        Standby = 1
    }
    public enum HardLinkModes
    {
        /// <summary>
        /// The Description text is a display label separate from the member name; HTTP is labelled
        /// "HTTPS".
        /// </summary>
        [Description("UDP")]
        UDP,
        [Description("HTTPS")]
        HTTP
    }

    public enum AdvertisementType
    {
        Mdns,
        Qdp,
        WSD,
        Reflect,
        QdpShadow,
    }

    /// <summary>
    /// Defines supported roles for core manager
    /// </summary>
    public enum CoreManagerRoles
    {
        /// <summary>
        /// Member names are lower case, so their ToString text comes out lower case.
        /// </summary>
        admin,
        technician,
        viewer
    }
}
