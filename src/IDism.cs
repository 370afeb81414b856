using Microsoft.Dism;
using System.Collections.Generic;

namespace InstallHypervisor
{
    /// <summary>
    /// Interface to DISM APIs that provide information about and manage Windows features.
    /// </summary>
    public interface IDism
    {
        /// <summary>
        /// Opens a session to the online OS image. Equivalent of the "/online" switch of PowerShell.
        /// </summary>
        public DismSession OpenOnlineSession();

        /// <summary>
        /// Returns true if and when the given feature is installed on the system.
        /// </summary>
        bool IsFeatureInstalled(DismSession session, string feature);

        /// <summary>
        /// Enables the specified feature in a package.
        /// WARNING: This call does not support uninstalling operating system features. To uninstall a Windows(R) operating system feature by using DISM, use the appropriate DISM command-line option to disable it at the command prompt, or call the DisableFeature function.
        /// WARNING: The DismPackageFeatureState enumeration lists the possible installation states of an operating system feature.
        /// For a list of Text Strings for @state returned from Microsoft(r) Windows Vista(r) for EnableFeature, see:
        /// http://msdn.microsoft.com/en-us/library/ms852836(WinVista.10).aspx.
        /// </summary>
        void EnableFeatureByPackageName(DismSession session, string featureName, string packageName, bool enableAll);

        /// <summary>
        /// Returns list of all features on the system.
        /// </summary>
        IReadOnlyCollection<FeatureInfo> GetAllFeatures(DismSession session);

        /// <summary>
        /// Returns list of all parent features for a given feature name.
        /// </summary>
        IReadOnlyCollection<FeatureInfo> GetFeatureParentByName(DismSession session, string featureName);

        /// <summary>
        /// Removed (4) sits between Resolved and Installed. ToFeatureState never yields it, so it
        /// only appears when set directly.
        /// </summary>
        public enum FeatureState
        {
            /// <summary>
            /// DismStateNotPresent
            /// </summary>
            NotPresent = 0,

            /// <summary>
            /// DismStateUninstallPending
            /// </summary>
            UninstallPending = 1,

            /// <summary>
            /// DismStateStaged
            /// </summary>
            Staged = 2,

            /// <summary>
            /// DismStateResolved
            /// </summary>
            Resolved = 3,

            /// <summary>
            /// Removed from servicing stack.
            /// </summary>
            Removed = 4,

            /// <summary>
            /// DismStateInstalled
            /// </summary>
            Installed = 5,

            /// <summary>
            /// DismStateInstallPending
            /// </summary>
            InstallPending = 6,

            /// <summary>
            /// DismStateSuperseded
            /// </summary>
            Superseded = 7,

            /// <summary>
            /// DismStatePartiallyInstalled
            /// </summary>
            PartiallyInstalled = 8,
        }

        /// <summary>
        /// Keeps only name and state. default(FeatureInfo) has a null FeatureName and State
        /// NotPresent (0).
        /// </summary>
        public struct FeatureInfo
        {
            /// <summary>
            /// Throws when the DISM state has no mapping in ToFeatureState.
            /// </summary>
            public FeatureInfo(DismFeature feature) : this(feature.FeatureName, feature.State.ToFeatureState()) { }

            /// <summary>
            /// Accepts any FeatureState, Removed included, with no check.
            /// </summary>
            public FeatureInfo(string featureName, FeatureState state)
            {
                FeatureName = featureName;
                State = state;
            }

            public string FeatureName { get; }
            public FeatureState State { get; }
        }
    }
}
