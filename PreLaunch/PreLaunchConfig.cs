/*
 * Reads prelaunch settings from the registry and turns them into an on/off answer, a mode, and a
 * delay for callers. GetRootKeyForPreLaunch opens the machine-wide Prelaunch key. When that key's
 * Useroverride value is "1" it switches to the per-user key, falling back to the machine key if
 * the user has none. ProcessPreLaunchStuff then reads State from that key and, in scheduled mode,
 * works out the delay from the Schedule value. Separate methods set, read and clear a per-resource
 * PrelaunchExecuted string flag under the current user's Dazzle branch, which is never chosen
 * through the override.
 */
using System;
using System.Runtime;
using Dazzle.DB;
using Dazzle.Install;
using Dazzle.BaseClassLibrary.Registry;

namespace PreLaunch
{
    public class PreLaunchConfig
    {
        /// <summary>
        /// Value given out as configuredTime when no delay applies, for example when prelaunch is
        /// off, the mode is unrecognised, or today is not a scheduled day.
        /// </summary>
        public const int PRELAUNCH_INVALID_TIME = -1;
        /// <summary>
        /// Value given out as configuredTime in just-in-time mode; it is not derived from any
        /// schedule.
        /// </summary>
        public const int PRLAUNCH_JUST_IN_TIME = 1;
        /// <summary>
        /// ResetAllPreLaunchExecutedState matches this anywhere in a subkey name, ignoring case,
        /// not only as a leading prefix.
        /// </summary>
        public const string PRELAUNCH_RESOURCE_NAME_PREFIX = "Prelaunch_";
		/// <summary>
		/// Stored as the strings "true" or "false", never as a boolean or number, and compared as
		/// text when read.
		/// </summary>
		public const string PRELAUNCH_EXECUTED_KEY_NAME = "PrelaunchExecuted";

		/// <summary>
		/// Caches only the registry part of the answer. Nothing in this class clears it, so the
		/// first read holds for the rest of the process.
		/// </summary>
		private static bool? _PreLaunchIsEnabled = null;
        /// <summary>
        /// Determines whether prelaunch is enabled based on the SSP configuration and a user override value.
        /// </summary>
        public static bool PreLaunchIsEnabled
        {
            // The SSP setting is checked on every call and is never cached, so turning it off
            // takes effect at once even after the registry answer is cached.
            get
            {
                // always check SSP config first
                if (Dazzle.Config.PreLaunchIsEnabled)
                {
                    // cache the result of whether or not we've got a user override
                    if (_PreLaunchIsEnabled == null)
                    {
                        IRegistryKey key;
                        // GetRootKeyForPreLaunch returns Disabled only when the machine key is
                        // missing or opening it throws. Otherwise it returns Enabled, so the State
                        // value has no effect on this property.
                        _PreLaunchIsEnabled = PreLaunchConfig.GetRootKeyForPreLaunch(out key) != PreLaunchState.Disabled;
                        if (key != null) key.Close();
                    }
                    return _PreLaunchIsEnabled.Value;
                }
                else
                {
                    Dazzle.DB.Tracer.Misc.Trace("PreLaunchConfig:: PreLaunch is disabled in SSP configuration.");
                    return false;
                }
            }
        }

        public enum PreLaunchState
        {
            Disabled,
            JustInTime,
            Scheduled,
            Enabled
        }

        //OUTPUT: 
        //PRELAUNCH_JUST_IN_TIME on output means that prelaunch will happen 
        //in few seconds.
        //PRELAUNCH_INVALID_TIME (-1) on output means that prelaunch just not
        //scheduled for today
        public static bool ProcessPreLaunchStuff(out double configuredTime)
        {
            Tracer.Misc.Trace("ProcessPreLaunchStuff: START");

            IRegistryKey key;
            bool rv = false;
            PreLaunchState preLaunchState = PreLaunchState.Disabled;

            // A Disabled result here means no key was opened, so key is null and the later null
            // check skips Close.
            preLaunchState = PreLaunchConfig.GetRootKeyForPreLaunch(out key);
            if (PreLaunchState.Disabled != preLaunchState)
            {
                // Only Scheduled and JustInTime lead to a true return. If State is "0" or cannot
                // be read, rv stays false and configuredTime stays -1.
                PreLaunchState configuredState = PreLaunchConfig.CheckForPreLaunchConfiguration(key);

                configuredTime = PRELAUNCH_INVALID_TIME;
                if (PreLaunchState.Scheduled == configuredState)
                {
                    rv = PreLaunchConfig.CalculatePreLaunchTime(key, out configuredTime);
                    key.Close();

                    Tracer.Misc.Trace("ProcessPreLaunchStuff: Returns TRUE with PreLaunchState.Scheduled, configuredTime: {0}", configuredTime);
                }
                else if (PreLaunchState.JustInTime == configuredState)
                {
                    configuredTime = PRLAUNCH_JUST_IN_TIME;
                    key.Close();

                    Tracer.Misc.Trace("ProcessPreLaunchStuff: Returns TRUE with PreLaunchState.JustInTime, configuredTime: {0}", configuredTime);
                    rv = true;
                }
            }
            else
            {
                configuredTime = PRELAUNCH_INVALID_TIME;
            }

            if (key != null) key.Close();

            return rv;
        }

        /// <summary>
        /// Maps State "0" to Disabled, "1" to JustInTime, and any other text to Scheduled. A null
        /// key, or a failure while reading or converting the value, also gives Disabled.
        /// </summary>
        private static PreLaunchState CheckForPreLaunchConfiguration(IRegistryKey key)
        {
            try
            {
                if (key != null)
                {
                    string state = key.GetValue("State").ToString();
                    if (state == "0")
                    {
                        return PreLaunchState.Disabled;
                    }
                    else if (state == "1")
                    {
                        return PreLaunchState.JustInTime;
                    }
                    else
                    {
                        return PreLaunchState.Scheduled;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Misc.Error("Exception caught during CheckForPreLaunchConfiguration: exeption: {0}", e.Message);
            }
            return PreLaunchState.Disabled;
        }

        /// <summary>
        /// Looks up the machine key first even when a per-user key exists, because only the machine
        /// key's Useroverride value can send the lookup to the current user's key.
        /// </summary>
        private static PreLaunchState GetRootKeyForPreLaunch(out IRegistryKey key)
        {
            key = null;
            try
            {
                // If the machine key is absent, the user key is never consulted and the result is
                // Disabled.
                key = Env.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\ICA Client\Prelaunch");
                if (key == null)
                {
                    return PreLaunchState.Disabled;
                }
                else if (Convert.ToString(key.GetValue("Useroverride")) == "1")
                {
                    // The machine key is closed before the variable is reused, so only one open
                    // key is handed back through the out parameter.
                    key.Close();

                    // user has per-user settings, use HKCU only
                    key = Env.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Obrotro\ICA Client\Prelaunch");

                    if (key == null)
                    {
                        // we didnt' have a CU value, roll back to LM
                        key = Env.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\ICA Client\Prelaunch");
                    }
                }
                // Reached whenever some key was found. It never returns JustInTime or Scheduled;
                // the mode comes from CheckForPreLaunchConfiguration.
                return PreLaunchState.Enabled;
            }
            catch (Exception)
            {
                // Closes any key opened before the failure so the caller receives null and has
                // nothing to close.
                if (key != null) key.Close();
                key = null;
                Tracer.Misc.Trace("GetRootKeyForPreLaunch: Exception caught, returning PreLaunchState.Disabled");
                return PreLaunchState.Disabled;
            }
        }

        /// <summary>
        /// Schedule has the form "time|d1:d2:...:d7", with Monday as d1 and Sunday as d7. A missing
        /// '|', a time that will not parse, or too few day entries all throw and end in false with
        /// -1.
        /// </summary>
        private static bool CalculatePreLaunchTime(IRegistryKey key, out double finalTimeForPreLaunch)
        {
            finalTimeForPreLaunch = PRELAUNCH_INVALID_TIME;

            try
            {
                string schedule = key.GetValue("Schedule").ToString();
                string timeForPreLaunch = schedule.Substring(0, schedule.IndexOf('|'));
                string timeWithDay = schedule.Substring(schedule.IndexOf('|') + 1);
                DateTime now = DateTime.Now;
                DateTime dtTimeForPreLaunch = DateTime.Parse(timeForPreLaunch);

                // DayOfWeek counts Sunday as 0; mapping it to 7 makes the index run 0 for Monday
                // up to 6 for Sunday.
                short dayInWeek = (short) now.DayOfWeek;
                string[] days = timeWithDay.Split(':');
                if (dayInWeek == 0)
                    dayInWeek = 7;
                if (days[dayInWeek - 1] == "1")
                {
                    // Subtracting the current time of day from today's target gives the seconds
                    // left, wrapping past midnight. For "13:00" at 11:30 the result is 1:30, so
                    // 5400 seconds. At 14:00 it falls back to 23:00 the previous day, so 82800
                    // seconds, meaning tomorrow's 13:00.
                    DateTime timeToBeAdded = dtTimeForPreLaunch - now.TimeOfDay;
                    finalTimeForPreLaunch = timeToBeAdded.TimeOfDay.TotalSeconds;

                    Tracer.Misc.Trace("CalculatePreLaunchTime: returning true, timeforPreLaunch: {0}", finalTimeForPreLaunch);
                    return true;
                }
                else
                {
                    finalTimeForPreLaunch = PRELAUNCH_INVALID_TIME;
                    Tracer.Misc.Trace("CalculatePreLaunchTime: returning false, Not scheduled for today");
                }
            }
            catch (Exception)
            {
                finalTimeForPreLaunch = PRELAUNCH_INVALID_TIME;
            }
            Tracer.Misc.Trace("CalculatePreLaunchTime: returning false, timeforPreLaunch: {0}", finalTimeForPreLaunch);
            return false;
        }

		/// <summary>
		/// Check if prelaunch is executed for pre-launch resource
		/// </summary>
		/// <param name="prelaunchResourceName">
		/// Resource name
		/// </param>
		/// <returns>True if prelaunch is executed, otherwise return false</returns>
		public static bool IsPrelaunchExecuted(string prelaunchResourceName)
		{
            bool prelaunchExecutedState = false;
			try
			{
                // Only the empty string is rejected here; a null name passes this check.
                if (string.Empty != prelaunchResourceName)
                {
                    IRegistryKey key;
                    string keyName;

                    //  Determine which root key to use
                    keyName = String.Format(@"SOFTWARE\Obrotro\Dazzle\{0}", prelaunchResourceName);
                    // Reads only from the current user's branch, regardless of the Useroverride
                    // setting used elsewhere.
                    key = Env.Registry.CurrentUser.OpenSubKey(keyName);
                    if (key != null)
                    {
                        if (null != key.GetValue(PRELAUNCH_EXECUTED_KEY_NAME))
                        {
                            // Only the exact lowercase text "true" counts as executed, which
                            // matches what SetPreLaunchExecutedState writes. Any other value,
                            // including "false", gives false.
                            if ("true" == key.GetValue(PRELAUNCH_EXECUTED_KEY_NAME).ToString())
                            {
                                prelaunchExecutedState = true;
                            }
                            else
                            {
                                prelaunchExecutedState = false;
                            }
                        }
                        else
                        {
                            Tracer.Misc.Error("Can not get prelaunch executed flag of resource {0}!", prelaunchResourceName);
                        }
                        key.Close();
                    }
                    else
                    {
                        Tracer.Misc.Error("Can not open the prelaunch resource {0} executed key!", prelaunchResourceName);
                    }
                }
                else
                {
                    Tracer.Misc.Error("Pre-launch resource has an empty name, this is an error scenario!!!");
                }
			}
			catch (Exception e)
			{
                Tracer.Misc.Error("Exception caught during IsPrelaunchExecuted: exeption: {0}", e.Message);
			}
			return prelaunchExecutedState;
		}
		
		/// <summary>
		/// Mark the prelaunch executed state for one prelaunch resource
		/// </summary>
		/// <param name="prelaunchResourceName">
		/// Resource name
		/// </param>
		public static void SetPreLaunchExecutedState(string prelaunchResourceName)
        {
            IRegistryKey key = null;
            try
            {
				// Writes nothing unless a prelaunch root key exists. The key opened by this check
				// is only used as a gate and is closed before being reused.
				if(PreLaunchConfig.GetRootKeyForPreLaunch(out key) != PreLaunchState.Disabled)
                {
        			if (string.Empty != prelaunchResourceName)
        			{
        				string keyName;
                        
        				//  Determine which root key to use
        				keyName = String.Format(@"SOFTWARE\Obrotro\Dazzle\{0}", prelaunchResourceName);
        				if (key != null) key.Close();
        				// Opened writable so SetValue can succeed. If the resource key is missing
        				// it is created, so the first prelaunch of a new resource still gets
        				// recorded.
        				key = Env.Registry.CurrentUser.OpenSubKey(keyName, true);
        				if (key == null)
        				{
        					key = Env.Registry.CurrentUser.CreateSubKey(keyName);
        				}
        
        				if (key != null)
        				{
        					key.SetValue(PRELAUNCH_EXECUTED_KEY_NAME, "true");
        					Tracer.Misc.Trace("Prelaunch of resource {0} has been executed, set the state to be true in Registry", prelaunchResourceName);
        				}
        				else
        				{
        					Tracer.Misc.Error("Can not open or create registry for the prelaunch resource {0}!", prelaunchResourceName);
        				}
        			}
                    else
                    {
                        Tracer.Misc.Error("Pre-launch resource has an empty name, this is an error scenario!!!");
                    }
                }
                
                if (key != null) key.Close();
            }
            catch (Exception e)
            {
                Tracer.Misc.Error("Exception caught during SetPreLaunchExecutedState: exeption: {0}", e.Message);
            }
        }

        /// <summary>
        /// Reset all prelaunch resource's prelaunch executed state to be false.
        /// Only used in scheduled mode prelaunch.
        /// </summary>
        public static void ResetAllPreLaunchExecutedState()
        {
            IRegistryKey key = null, prelaunchKey = null;
            try
            {
                key = Env.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Obrotro\Dazzle", true);
                if (key != null)
                {
                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        // Every matching subkey is set to "false", including any created by other
                        // code whose names merely contain the prefix.
                        if (subKeyName.IndexOf(PRELAUNCH_RESOURCE_NAME_PREFIX, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            prelaunchKey = key.OpenSubKey(subKeyName, true);
                            if (prelaunchKey != null)
                            {
                                // Writes "false" rather than deleting the value, so
                                // IsPrelaunchExecuted still finds the flag and returns false
                                // without logging a missing-flag error.
                                prelaunchKey.SetValue(PRELAUNCH_EXECUTED_KEY_NAME, "false");
                                Tracer.Misc.Trace("Reset the prelaunch executed state of resource {0} to be false in Registry", subKeyName);
                                prelaunchKey.Close();
                            }
                            else
                            {
                                Tracer.Misc.Error("Can not open registry subkey: {0}", subKeyName);
                            }
                        }
                    }
                }
                else
                {
                    Tracer.Misc.Error("Can not open registry key SOFTWARE\\Obrotro\\Dazzle!");
                }

                if (key != null) key.Close();
            }
            catch (Exception e)
            {
                Tracer.Misc.Error("Exception caught during ResetAllPreLaunchExecutedState: exeption: {0}", e.Message);
            }
        }

    }
}
