namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Security
{
    /// <summary>
    /// Constants of the adaptor's security parts.
    /// </summary>
    public static class WASecurityConstants
    {
        /// <summary>
        /// Bytes of the random AES initialization vector written before the cipher text.
        /// </summary>
        internal const int AES_IV_SIZE = 16;

        /// <summary>
        /// The portal's administrative endpoint; a server-type component's is
        /// WebAdaptorConstants.adminEndpoint.
        /// </summary>
        internal const string portalAdminEndpoint = "/portaladmin";
    }
}
