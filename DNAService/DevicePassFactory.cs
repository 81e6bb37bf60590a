/*
 * Wraps one native credential call behind a lazily created singleton. GetDevicePass builds the
 * instance under a lock and logs to the Windows Application event log. GetDeviceId tries a small
 * buffer, retries once at the size the native side reports, and turns every failure into null.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DNAService
{
    public class DevicePassFactory
    {
        private DevicePassFactory()
        {
        }

        static DevicePassFactory _devicePassFactory;
        static object _instanceLock = new object();

        public static DevicePassFactory GetDevicePass()
        {
            if (_devicePassFactory != null)
            {
                // Every call after the first logs here on the fast path; the re-check under the
                // lock covers two first calls racing, and only the winner logs creation.
                WriteToEventLog("using the factory");
                return _devicePassFactory;
            }

            lock (_instanceLock)
            {
                if (_devicePassFactory != null)
                {
                    return _devicePassFactory;
                }

                _devicePassFactory = new DevicePassFactory();
                WriteToEventLog("created the factory");

                return _devicePassFactory;
            }
        }

        /// <summary>
        /// Uses ANSI strings and cdecl; the code reads bufSize as the capacity needed whenever a
        /// call returns nonzero.
        /// </summary>
        [DllImport("devicepass_shared.dll", EntryPoint = "acquireCredential", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetDeviceId(
                string hostname,
                string sessionId,
                int mode,
                int includeDeviceInfo,
            StringBuilder credentialBuf, out int bufSize);

        public string GetDeviceId(
            string hostname,
            string sessionId,
            int mode,
            int inclueDeviceInfo)
        {
            try
            {
                // The first try uses a 10-character buffer, and 0 means success; otherwise, say
                // outInt is 64, the capacity grows to 64 and the call repeats once, and a second
                // nonzero return gives null.
                StringBuilder sb = new StringBuilder(10);
                int outInt = 0;

                int res = GetDeviceId(hostname, sessionId, mode, inclueDeviceInfo, sb, out outInt);
                if (res == 0)
                {
                    return sb.ToString();
                }

                // A negative outInt makes the Capacity setter throw, which the catch turns into
                // null.
                sb.Capacity = outInt;

                res = GetDeviceId(hostname, sessionId, mode, inclueDeviceInfo, sb, out outInt);
                if (res == 0)
                {
                    return sb.ToString();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Not wrapped in a try, so an event log failure propagates out of GetDevicePass to its
        /// caller.
        /// </summary>
        static void WriteToEventLog(string line)
        {
            using (EventLog eventLog = new EventLog("Application"))
            {
                eventLog.Source = "DNA Auth Service EXEC";
                eventLog.WriteEntry(line, EventLogEntryType.Information, 101, 1);
            }
        }
    }
}
