// Stand-in for TALDEZA.Common.Enums.CoreType of the maker's shared library (not available here).
namespace TALDEZA.Common.Enums
{
    /// <summary>
    /// How a core was found. LAN is first, so it is the default of an unset value.
    /// </summary>
    public enum CoreType
    {
        LAN,
        HardLink,
        Reflect,
        Enterprise
    }
}
