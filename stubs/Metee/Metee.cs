// Stand-in for the vendor's MEI client library (Intel.Security.Metee) and the engine behind it.
// The engine is described by the environment variable METEE_FW: unset, no engine driver is
// present; set, it lists the firmware's version blocks, operational first, then recovery,
// comma-separated, each as MajorHi.MajorLo.Minor.HotFix.BuildNo (e.g. 11.0.8.50.3468).
// Only the members that DiscoveryTool calls are here.
using System;
using System.IO;
using System.Linq;

namespace Intel.Security
{
    public class Metee : IDisposable
    {
        public enum TeeLogLevel
        {
            e_LOG_LVL_INFO
        }

        private const uint GroupIdGen = 0xFF;
        private const uint CommandGetFwVersion = 2;
        private const int IsResponseBit = 15;
        private const int BlockSize = 8;

        private byte[] request;

        public Metee(Guid client, TeeLogLevel level, Action<bool, string> log)
        {
        }

        public void Connect()
        {
            if (Environment.GetEnvironmentVariable("METEE_FW") == null)
                throw new MeteeException(MeteeException.TeeStatus.e_TEE_STATUS_NO_DEVICE);
        }

        public void Write(byte[] buffer, int timeoutMs)
        {
            request = buffer;
        }

        /// <summary>
        /// Answers a get-firmware-version request with its own header marked as a response and
        /// the version blocks; any other request gets no answer.
        /// </summary>
        public byte[] Read(int timeoutMs)
        {
            uint header = request != null && request.Length == 4 ? BitConverter.ToUInt32(request, 0) : 0;
            if ((header & 0xFF) != GroupIdGen || ((header >> 8) & 0x7F) != CommandGetFwVersion)
                throw new MeteeException(MeteeException.TeeStatus.e_TEE_STATUS_TIMEOUT);

            ushort[][] blocks = Environment.GetEnvironmentVariable("METEE_FW").Split(',')
                .Select(block => block.Split('.').Select(ushort.Parse).ToArray()).ToArray();
            // A server engine (MajorLo not 0) answers with two blocks, a client engine with three.
            int count = blocks[0][1] != 0 ? 2 : 3;

            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            writer.Write(header | (1u << IsResponseBit));
            foreach (ushort[] block in blocks.Take(count))
            {
                writer.Write(block[2]);        // Minor
                writer.Write((byte)block[0]);  // MajorHi
                writer.Write((byte)block[1]);  // MajorLo
                writer.Write(block[4]);        // BuildNo
                writer.Write(block[3]);        // HotFix
            }
            writer.Write(new byte[(count - Math.Min(count, blocks.Length)) * BlockSize]);
            return reply.ToArray();
        }

        public void Dispose()
        {
        }
    }

    public class MeteeException : Exception
    {
        public enum TeeStatus
        {
            e_TEE_STATUS_NO_DEVICE,
            e_TEE_STATUS_BUSY_DEVICE,
            e_TEE_STATUS_TIMEOUT,
            e_TEE_INVALID_MESSAGE_LENGTH
        }

        public TeeStatus ErrorCode { get; }

        public MeteeException(TeeStatus errorCode)
            : base(errorCode.ToString())
        {
            ErrorCode = errorCode;
        }
    }
}
