using Microsoft.Dism;
using System;

namespace InstallHypervisor
{
    /// <summary>
    /// Extensions methods relating to feature state.
    /// </summary>
    public static class FeatureStateExtensions
    {
        /// <summary>
        /// Converts a DismPackageFeatureState to a IDism.FeatureState.
        /// May not preserve all data; should only be used for feature information such as "is_enabled".
        /// </summary>
        public static IDism.FeatureState ToFeatureState(this DismPackageFeatureState state)
        {
            // States are mapped by name, not by numeric cast, so IDism.FeatureState's numbering
            // need not match DISM's. IDism.FeatureState.Removed is never produced here.
            switch (state)
            {
                case DismPackageFeatureState.NotPresent:
                    return IDism.FeatureState.NotPresent;
                case DismPackageFeatureState.UninstallPending:
                    return IDism.FeatureState.UninstallPending;
                case DismPackageFeatureState.Staged:
                    return IDism.FeatureState.Staged;
                case DismPackageFeatureState.Resolved:
                    return IDism.FeatureState.Resolved;
                case DismPackageFeatureState.Installed:
                    return IDism.FeatureState.Installed;
                case DismPackageFeatureState.InstallPending:
                    return IDism.FeatureState.InstallPending;
                case DismPackageFeatureState.Superseded:
                    return IDism.FeatureState.Superseded;
                case DismPackageFeatureState.PartiallyInstalled:
                    return IDism.FeatureState.PartiallyInstalled;
                default:
                    // Any state not listed above throws. A single such feature fails a whole
                    // GetAllFeatures call.
                    throw new Exception($"Could not convert {state} to FeatureState");
            }
        }
    }
}
