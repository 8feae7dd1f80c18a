/*
 * Checks the PropertyChanged events that InstallerInfo raises. Setting IsInstalled to true raises
 * IsInstalled, then CanInstall, then CanUninstall, and leaves CanInstall false and CanUninstall
 * true. Setting IsBusy or Message raises an event only for that property.
 */
using System.Collections.Generic;
using PrizmDocServerBundleUI;
using Xunit;

namespace PrizmDocServerBundleUI.Tests
{
    public class InstallerInfoTests
    {
        [Fact]
        public void SettingIsInstalledNotifiesItAndWhatFollowsFromIt()
        {
            var info = new InstallerInfo();
            var changed = new List<string>();
            info.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            info.IsInstalled = true;

            // Assert.Equal compares the sequences in order, so the order in which the events are
            // raised is part of the rule.
            Assert.Equal(new[] { "IsInstalled", "CanInstall", "CanUninstall" }, changed);
            Assert.False(info.CanInstall);
            Assert.True(info.CanUninstall);
        }

        [Fact]
        public void SettingIsBusyOrMessageNotifiesOnlyThatProperty()
        {
            var info = new InstallerInfo();
            var changed = new List<string>();
            info.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            info.IsBusy = true;
            info.Message = "Installing";

            Assert.Equal(new[] { "IsBusy", "Message" }, changed);
            Assert.True(info.IsBusy);
            Assert.Equal("Installing", info.Message);
        }
    }
}
