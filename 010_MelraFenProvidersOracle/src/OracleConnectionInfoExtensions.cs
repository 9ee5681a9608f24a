using System;
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Providers.Oracle
{
    /// <summary>
    /// Oracle-specific helpers around the provider-neutral <see cref="ConnectionInfo"/>.
    /// </summary>
    public static class OracleConnectionInfoExtensions
    {
        /// <summary>
        /// Builds the Oracle connection string for a <see cref="ConnectionInfo"/>
        /// by converting it to its provider-neutral form and handing it to the
        /// Oracle provider.
        /// </summary>
        public static string ToConnectionString(this ConnectionInfo info)
        {
            // A null info throws here rather than inside the bridge or provider.
            ArgumentNullException.ThrowIfNull(info);
            // The neutral form is tagged DbProviderId.Oracle and always built by the shared Oracle
            // provider.
            return OracleDbProvider.Instance.BuildConnectionString(ConnectionInfoBridge.ToNeutral(info, DbProviderId.Oracle));
        }
    }
}
