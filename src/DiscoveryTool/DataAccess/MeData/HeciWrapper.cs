/*
 * Opens a Metee connection to one of two HECI clients chosen by name, asks it for its firmware
 * versions, and keeps the outcome. The constructor does all the work: it picks the client GUID,
 * connects, sends the request built by MkhiHeci and parses the reply into Versions, retrying on
 * timeouts and bad lengths. GetStatus and GetVersions only return what the constructor stored, so
 * querying again needs a new HeciWrapper.
 */
using System;
using System.Threading;
using Intel.Security;

namespace DiscoveryTool.DataAccess.MeData
{
    public class HeciWrapper
    {
        /// <summary>
        /// Starts null and stays null when the reply fails the checks in ParseGetVersionResponse or
        /// when every retry fails.
        /// </summary>
        private Versions FwVersions;

        public Versions GetVersions()
        {
            return FwVersions;
        }

        public HeciStatus GetStatus()
        {
            return Status;
        }

        /// <summary>
        /// Set by its initializer before the constructor body runs, so it reads Disconnected for an
        /// unknown client name. It stays Connected if Connect succeeded but a later Write or Read
        /// timed out on every attempt.
        /// </summary>
        public HeciStatus Status = HeciStatus.Disconnected;

        public HeciWrapper(string InterfaceToHeci)
        {
            // Decremented only on timeout or invalid-length errors. Three such failures end the
            // loop, and each one, the last included, is followed by a one-second sleep.
            var TryGetVersion = 3;

            Guid Target = Guid.Empty;

            if (InterfaceToHeci.Equals("MKHI"))
                Target = MKHI;
            else if (InterfaceToHeci.Equals("MKHI_FIX"))
                Target = MKHI_FIX;
            else
            {
                Messages.WriteDebugLine("Wrong Client : " + InterfaceToHeci);
                Status = HeciStatus.Disconnected;
                return;
            }

            do
            {
                // Exceptions other than MeteeException are not caught and propagate out of the
                // constructor.
                try
                {
                    using (Intel.Security.Metee mee = new Intel.Security.Metee(Target, Metee.TeeLogLevel.e_LOG_LVL_INFO, (err, msg) => { Messages.WriteDebugLine(string.Format("{0} ==> [{1}]", err, msg)); }))
                    {
                        mee.Connect();
                        Status = HeciStatus.Connected;
                        MkhiHeci mkhi = new MkhiHeci();
                        var buffer = mkhi.PrepareGetVersionRequest();
                        mee.Write(buffer, 4000);
                        buffer = mee.Read(4000);

                        FwVersions = mkhi.ParseGetVersionResponse(buffer);
                        return;
                    }
                }
                catch (MeteeException ex)
                {
                    Messages.WriteDebugLine($"Connect failed: {ex.ErrorCode}");
                    // Only these two codes are retried. Any other MeteeException sets a status and
                    // returns at once, with FwVersions still null.
                    if (ex.ErrorCode == MeteeException.TeeStatus.e_TEE_INVALID_MESSAGE_LENGTH ||
                        ex.ErrorCode == MeteeException.TeeStatus.e_TEE_STATUS_TIMEOUT)
                    {
                        FwVersions = null;
                        TryGetVersion -= 1; // try one more time
                    }
                    else
                    {
                        if (ex.ErrorCode == MeteeException.TeeStatus.e_TEE_STATUS_NO_DEVICE)
                        {
                            Status = HeciStatus.NoDriver;
                        }
                        else if (ex.ErrorCode == MeteeException.TeeStatus.e_TEE_STATUS_BUSY_DEVICE)
                        {
                            Status = HeciStatus.NeedAdmin;
                        }
                        else
                        {
                            Status = HeciStatus.Disconnected;
                        }                       

                        return;
                    }
                }

                Thread.Sleep(1000); // wait a second
            } while (TryGetVersion > 0);
        }

        public static Guid MKHI = new Guid("{8E6A6715-9ABC-4043-88EF-9E39C6F63E0F}");
        public static Guid MKHI_FIX = new Guid("{55213584-9A29-4916-BADF-0FB7ED682AEB}");
    }
}
