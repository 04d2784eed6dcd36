/*
 * PreLaunch: whether and when pre-launch runs, and the executed flags, from registry values the test writes
 * (HKLM is tests/test.runsettings' MONO_REGISTRY_PATH).
 */
using System;
using Microsoft.Win32;
using PreLaunch;
using Xunit;

namespace Tests.PreLaunch
{
    /// <summary>
    /// PreLaunchConfig is static and reads the live registry, so each test writes the keys it needs
    /// and Dispose removes them; xUnit builds a new instance for each test and disposes it
    /// afterwards.
    /// </summary>
    public class PreLaunchTests : IDisposable
    {
        private const string PrelaunchKey = @"SOFTWARE\Obrotro\ICA Client\Prelaunch";

        /// <summary>
        /// CreateSubKey opens the key when it exists, so values set here overwrite earlier ones,
        /// while values not passed, such as an earlier Schedule, stay.
        /// </summary>
        private static void SetPrelaunch(RegistryKey root, string userOverride, string state, string schedule = null)
        {
            using (RegistryKey key = root.CreateSubKey(PrelaunchKey))
            {
                if (userOverride != null)
                {
                    key.SetValue("Useroverride", userOverride);
                }
                key.SetValue("State", state);
                if (schedule != null)
                {
                    key.SetValue("Schedule", schedule);
                }
            }
        }

        public void Dispose()
        {
            // The false argument keeps a missing key from throwing, since not every test writes
            // every key.
            Registry.LocalMachine.DeleteSubKeyTree(PrelaunchKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(PrelaunchKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro\Dazzle", false);
        }

        [Fact]
        public void PreLaunchIsEnabledByTheSettingAndTheMachineKey()
        {
            // Machine State 1 without the user's setting is expected to leave pre-launch disabled;
            // the user's Dazzle value "true" then turns it on.
            SetPrelaunch(Registry.LocalMachine, "0", "1");
            Assert.False(PreLaunchConfig.PreLaunchIsEnabled);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle"))
            {
                key.SetValue("PreLaunchIsEnabled", "true");
            }
            Assert.True(PreLaunchConfig.PreLaunchIsEnabled);
        }

        [Fact]
        public void PreLaunchRunsJustInTimeOrAsScheduled()
        {
            double time;
            // With no key at all, nothing runs and the time is the invalid marker.
            Assert.False(PreLaunchConfig.ProcessPreLaunchStuff(out time));
            Assert.Equal(PreLaunchConfig.PRELAUNCH_INVALID_TIME, time);

            SetPrelaunch(Registry.LocalMachine, "0", "1");
            Assert.True(PreLaunchConfig.ProcessPreLaunchStuff(out time));
            // State 1 gives a just-in-time run.
            Assert.Equal(PreLaunchConfig.PRLAUNCH_JUST_IN_TIME, time);

            SetPrelaunch(Registry.LocalMachine, "0", "0");
            Assert.False(PreLaunchConfig.ProcessPreLaunchStuff(out time));

            DateTime inAnHour = DateTime.Now.AddHours(1);
            // State 2 runs on a schedule: a time of day, a bar, then seven flags, here all 1.
            // HH:mm drops the seconds, so a target an hour ahead lies 3540 to 3600 seconds away
            // less the time already passed; 3480 leaves slack.
            SetPrelaunch(Registry.LocalMachine, "0", "2", inAnHour.ToString("HH:mm") + "|1:1:1:1:1:1:1");
            Assert.True(PreLaunchConfig.ProcessPreLaunchStuff(out time));
            Assert.InRange(time, 3480, 3600);

            // A schedule whose flags are all 0 gives no run and the invalid time.
            SetPrelaunch(Registry.LocalMachine, "0", "2", "08:00|0:0:0:0:0:0:0");
            Assert.False(PreLaunchConfig.ProcessPreLaunchStuff(out time));
            Assert.Equal(PreLaunchConfig.PRELAUNCH_INVALID_TIME, time);
        }

        [Fact]
        public void UserOverrideTakesTheUsersSettings()
        {
            double time;
            // Useroverride 1 with machine State 0 and user State 1 is expected to run just in
            // time, so the user's State is the one read.
            SetPrelaunch(Registry.LocalMachine, "1", "0");
            SetPrelaunch(Registry.CurrentUser, "1", "1");
            Assert.True(PreLaunchConfig.ProcessPreLaunchStuff(out time));
            Assert.Equal(PreLaunchConfig.PRLAUNCH_JUST_IN_TIME, time);

            // Without an override value the machine's settings hold.
            Registry.LocalMachine.DeleteSubKeyTree(PrelaunchKey);
            // The rewritten machine key has State 1 and no Useroverride; the user key from above
            // still exists.
            SetPrelaunch(Registry.LocalMachine, null, "1");
            Assert.True(PreLaunchConfig.ProcessPreLaunchStuff(out time));
            Assert.Equal(PreLaunchConfig.PRLAUNCH_JUST_IN_TIME, time);
        }

        [Fact]
        public void ExecutedFlagsAreSetReadAndReset()
        {
            // Machine State 2 is set before the flags are used.
            SetPrelaunch(Registry.LocalMachine, "0", "2");
            Assert.False(PreLaunchConfig.IsPrelaunchExecuted("Prelaunch_Word"));

            // Flags are kept per name: setting two names makes both read true, and the reset
            // clears every name.
            PreLaunchConfig.SetPreLaunchExecutedState("Prelaunch_Word");
            PreLaunchConfig.SetPreLaunchExecutedState("Prelaunch_Excel");
            Assert.True(PreLaunchConfig.IsPrelaunchExecuted("Prelaunch_Word"));
            Assert.True(PreLaunchConfig.IsPrelaunchExecuted("Prelaunch_Excel"));

            PreLaunchConfig.ResetAllPreLaunchExecutedState();
            Assert.False(PreLaunchConfig.IsPrelaunchExecuted("Prelaunch_Word"));
            Assert.False(PreLaunchConfig.IsPrelaunchExecuted("Prelaunch_Excel"));
        }
    }
}
