using System;
using System.Threading;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// The hardware id kept in the user's settings key, so later starts need not run the slow
    /// steps of <see cref="DeviceId"/> again.
    /// </summary>
    public static class DeviceIdCache
    {
        private const string KeyPath = @"Software\Sylevik";
        private const string ValueName = "DeviceId";

        /// <summary>The saved id; null when none is saved or it is not usable.</summary>
        public static string Load()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    string id = key == null ? null : key.GetValue(ValueName) as string;
                    return DeviceId.IsUsable(id) ? id : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The saved id, or a fresh gather that is then saved. The gather runs on its own thread;
        /// after <paramref name="timeoutMs"/> without a result the answer is null (the thread is
        /// left to finish, and a late result is still saved for the next call).
        /// </summary>
        public static string Resolve(int timeoutMs)
        {
            string cached = Load();
            if (cached != null) return cached;
            string found = null;
            var done = new ManualResetEventSlim(false);
            var worker = new Thread(() =>
            {
                try
                {
                    string id = DeviceId.Gather();
                    if (DeviceId.IsUsable(id))
                    {
                        Save(id);
                        found = id;
                    }
                }
                catch (Exception)
                {
                    // An unexpected failure is the same as finding nothing.
                }
                finally
                {
                    done.Set();
                }
            });
            worker.IsBackground = true;
            worker.Name = "hwid";
            worker.Start();
            return done.Wait(timeoutMs) ? found : null;
        }

        private static void Save(string id)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
                    key.SetValue(ValueName, id, RegistryValueKind.String);
            }
            catch (Exception)
            {
                // Not saved: the next start gathers again.
            }
        }
    }
}
