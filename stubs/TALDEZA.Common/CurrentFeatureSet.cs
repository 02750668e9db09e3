// Stand-in for TALDEZA.Common.Features.CurrentFeatureSet of the maker's shared library (not available here).
namespace TALDEZA.Common.Features
{
    public static class CurrentFeatureSet
    {
        /// <summary>
        /// When true, QdpBrowser.Start starts nothing. False by default.
        /// </summary>
        public static bool DisableLocalDiscovery { get; set; }
    }
}
