/*
 * Wraps the managed DISM API behind IDism. The constructor starts the API with error-only logging
 * and Dispose shuts it down, so every call in between must happen while the instance is alive.
 * Each call also needs a session from OpenOnlineSession. Feature queries are converted into
 * IDism.FeatureInfo values.
 */
using Microsoft.Dism;
using System;
using System.Linq;
using System.Collections.Generic;

namespace InstallHypervisor
{
    /// <summary>
    /// Interface to DISM APIs that provide information about and manage Windows features.
    /// </summary>
    public class Dism : IDism, IDisposable
    {
        /// <inheritdoc />
        public Dism()
        {
            DismApi.Initialize(DismLogLevel.LogErrors);
        }

        /// <inheritdoc />
        public void EnableFeatureByPackageName(DismSession session, string featureName, string packageName,
            bool enableAll)
        {
            DismApi.EnableFeatureByPackageName(session, featureName, packageName, false, enableAll);
        }

        /// <inheritdoc />
        public bool IsFeatureInstalled(DismSession session, string feature)
        {
            // Only the Installed state counts, so a feature whose install is pending or only
            // partly done returns false.
            return DismApi.GetFeatureInfo(session, feature).FeatureState == DismPackageFeatureState.Installed;
        }

        /// <inheritdoc />
        public IReadOnlyCollection<IDism.FeatureInfo> GetAllFeatures(DismSession session)
        {
            // ToArray enumerates the DISM results immediately and returns an array, so callers get
            // a fixed collection rather than a lazy query.
            return DismApi.GetFeatures(session).Select(x => new IDism.FeatureInfo(x)).ToArray();
        }

        /// <inheritdoc />
        public IReadOnlyCollection<IDism.FeatureInfo> GetFeatureParentByName(DismSession session, string featureName)
        {
            return DismApi.GetFeatureParentByName(session, featureName, null).Select(x => new IDism.FeatureInfo(x)).ToArray();
        }

        /// <inheritdoc />
        public DismSession OpenOnlineSession()
        {
            return DismApi.OpenOnlineSession();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            DismApi.Shutdown();
        }
    }
}
