/*
 * Checks that --whpx enables the Hypervisor Platform feature and its parent from the machine's
 * features file, creates a restore point and sets the hypervisor launch type. It also checks that
 * DISM feature states convert to IDism.FeatureState by name.
 */
using System;
using System.IO;
using Microsoft.Dism;
using Xunit;

namespace InstallHypervisor.Tests
{
    /// <summary>
    /// Enabling the Windows Hypervisor Platform, and how DISM's states are read.
    /// </summary>
    public class WhpxTests
    {
        [Fact]
        public void EnablesTheFeatureWithItsParentAndTheLaunchType()
        {
            using var machine = new Machine();
            var features = machine.PathOf("features");
            // Each line lists a feature, its state and, optionally, its parent; both features
            // start Staged and must end Installed.
            File.WriteAllText(features, "HypervisorPlatform Staged VirtualMachinePlatform\nVirtualMachinePlatform Staged\n");

            Assert.Equal(0, machine.Run("--whpx").ExitCode);
            Assert.Equal(new[] { "HypervisorPlatform Installed VirtualMachinePlatform", "VirtualMachinePlatform Installed" },
                File.ReadAllLines(features));
            Assert.StartsWith("CreateRestorePoint ", File.ReadAllText(machine.PathOf("wmi/SystemRestore.calls")));
            Assert.Equal("hypervisorlaunchtype auto\n", File.ReadAllText(machine.PathOf("bcd")));

            // With only another feature listed, HypervisorPlatform cannot be found and the run
            // exits with 1.
            File.WriteAllText(features, "Microsoft-Hyper-V Staged\n");
            var (exitCode, output) = machine.Run("--whpx");
            Assert.Equal(1, exitCode);
            Assert.Contains("Feature HypervisorPlatform is not available", output);
        }

        [Fact]
        public void OffersNoRestartWhenTheFeatureWasInstalledBefore()
        {
            using var machine = new Machine();
            File.WriteAllText(machine.PathOf("features"), "HypervisorPlatform Installed\n");

            // Even with --can-offer-restart, a feature that was already Installed leads to no
            // reboot prompt and no shutdown command.
            var (exitCode, output) = machine.Run("--whpx", "--can-offer-restart");

            Assert.Equal(0, exitCode);
            Assert.Contains("Feature HypervisorPlatform is already enabled", output);
            Assert.DoesNotContain("reboot", output);
            Assert.DoesNotContain("shutdown.exe", output);
        }

        [Fact]
        public void FeatureStatesMapByNameAndAnUnknownStateThrows()
        {
            Assert.Equal(IDism.FeatureState.Installed, DismPackageFeatureState.Installed.ToFeatureState());
            Assert.Equal(IDism.FeatureState.PartiallyInstalled,
                DismPackageFeatureState.PartiallyInstalled.ToFeatureState());
            // A value with no named member of DismPackageFeatureState throws a plain Exception.
            Assert.Throws<Exception>(() => ((DismPackageFeatureState)99).ToFeatureState());
        }
    }
}
