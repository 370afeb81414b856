// Stand-in for the Microsoft.Dism package and the Windows feature store that DISM manages,
// which this machine does not have. Only the members InstallHypervisor calls. The store is the
// file %SystemRoot%/features, a line a feature: "Name State [Parent]", State a
// DismPackageFeatureState name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Dism
{
    public enum DismLogLevel
    {
        LogErrors,
    }

    public enum DismPackageFeatureState
    {
        NotPresent,
        UninstallPending,
        Staged,
        Resolved,
        Installed,
        InstallPending,
        Superseded,
        PartiallyInstalled,
    }

    public class DismFeature
    {
        public string FeatureName { get; set; }
        public DismPackageFeatureState State { get; set; }
        internal string Parent { get; set; }
    }

    public class DismFeatureInfo
    {
        public DismPackageFeatureState FeatureState { get; set; }
    }

    /// <summary>
    /// A session on the online image: the feature store of this machine.
    /// </summary>
    public sealed class DismSession : IDisposable
    {
        internal string StorePath { get; } =
            Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "", "features");

        /// <summary>
        /// Releases nothing in this stub, whereas disposing a session in the Microsoft.Dism package
        /// closes the DISM session.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class DismApi
    {
        /// <summary>
        /// An empty body here; in the Microsoft.Dism package, Initialize loads the DISM API and
        /// must be called before the other DismApi calls.
        /// </summary>
        public static void Initialize(DismLogLevel logLevel)
        {
        }

        public static void Shutdown()
        {
        }

        public static DismSession OpenOnlineSession() => new DismSession();

        public static List<DismFeature> GetFeatures(DismSession session)
        {
            if (!File.Exists(session.StorePath))
            {
                return new List<DismFeature>();
            }
            return File.ReadLines(session.StorePath)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length >= 2)
                .Select(fields => new DismFeature
                {
                    FeatureName = fields[0],
                    State = Enum.Parse<DismPackageFeatureState>(fields[1]),
                    Parent = fields.Length > 2 ? fields[2] : null,
                })
                .ToList();
        }

        public static DismFeatureInfo GetFeatureInfo(DismSession session, string featureName)
        {
            return new DismFeatureInfo { FeatureState = Find(GetFeatures(session), featureName).State };
        }

        public static List<DismFeature> GetFeatureParentByName(DismSession session, string featureName,
            string packageName)
        {
            var features = GetFeatures(session);
            var parent = Find(features, featureName).Parent;
            return parent == null ? new List<DismFeature>() : new List<DismFeature> { Find(features, parent) };
        }

        /// <summary>
        /// Marks the feature Installed, with enableAll its parents too, and writes the store back.
        /// </summary>
        public static void EnableFeatureByPackageName(DismSession session, string featureName, string packageName,
            bool limitAccess, bool enableAll)
        {
            // packageName and limitAccess are ignored here; in the package, limitAccess keeps DISM
            // from using Windows Update as a source.
            var features = GetFeatures(session);
            for (var name = featureName; name != null; name = enableAll ? Find(features, name).Parent : null)
            {
                Find(features, name).State = DismPackageFeatureState.Installed;
            }
            File.WriteAllLines(session.StorePath,
                features.Select(feature => $"{feature.FeatureName} {feature.State} {feature.Parent}".TrimEnd()));
        }

        private static DismFeature Find(List<DismFeature> features, string featureName)
        {
            return features.FirstOrDefault(feature => feature.FeatureName == featureName)
                   ?? throw new InvalidOperationException($"Feature {featureName} is unknown");
        }
    }
}
