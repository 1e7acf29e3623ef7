/*
 * Builds and decodes the binary messages exchanged with the firmware client. Each message is a
 * struct whose bytes are produced and consumed through Marshal, behind a 32-bit header whose bit
 * fields MKHI_MSG_HEADER packs. PrepareGetVersionRequest fills a header-only request and
 * HeciWrapper sends it. ParseGetVersionResponse picks the reply layout by its byte length, checks
 * the echoed header and passes the version blocks to Versions. Field order and types of the
 * structs define the byte layout, so changing either changes what is sent or parsed.
 */
using System;
using System.Runtime.InteropServices;

namespace DiscoveryTool.DataAccess.MeData
{
    public class MkhiHeci
    {
        /// <summary>
        /// Copies the struct into temporary unmanaged memory sized by Marshal.SizeOf, then back out
        /// into a new array. The array length equals the marshaled size, for example 4 for
        /// GEN_GET_FW_VERSION.
        /// </summary>
        public static byte[] GetBytes<T>(T msg)
        {
            var size = Marshal.SizeOf(msg);
            var arr = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(msg, ptr, true);
            Marshal.Copy(ptr, arr, 0, size);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }

        /// <summary>
        /// Replaces obj with a struct read from the first Marshal.SizeOf(obj) bytes of data. The
        /// runtime type of obj picks the layout.
        /// </summary>
        public static void SetBytes<T>(byte[] data, ref T obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            var size = Marshal.SizeOf(obj);
            var ptr = Marshal.AllocHGlobal(size);
            // data must hold at least size bytes, otherwise Marshal.Copy throws before anything is
            // assigned.
            Marshal.Copy(data, 0, ptr, size);
            obj = (T)Marshal.PtrToStructure(ptr, obj.GetType());
            Marshal.FreeHGlobal(ptr);
        }

        public struct MKHI_MSG_HEADER
        {
            /// <summary>
            /// Bits 0-7 hold the group id, 8-14 the command, 15 the response flag and 17-24 the
            /// result. Bit 16 and bits 25-31 are not touched by these properties.
            /// </summary>
            public UInt32 data;
            public const UInt32 MKHI_GROUP_ID_SECBOOT = 12;
            public const UInt32 SB_GET_ARB_STATUS = 2;

            const uint GROUP_ID_MASK = 0xFF;
            const int GROUP_ID_LOCATION = 0;

            const uint COMMAND_MASK = 0x7F;
            const int COMMAND_LOCATION = 8;

            /// <summary>
            /// The response flag is bit 15, right after the command field.
            /// </summary>
            const uint IS_RESPONSE_MASK = 0x01;
            const int IS_RESPONSE_LOCATION = 15;

            const uint RESULT_MASK = 0xFF;
            const int RESULT_LOCATION = 17;

            /// <summary>
            /// returns the field value in a dword
            /// </summary>
            /// <param name="value"></param>
            /// <param name="loc"></param>
            /// <param name="mask"></param>
            /// <returns></returns>
            private UInt32 GetDataField(UInt32 value, int loc, UInt32 mask)
            {
                // Example: for data 0x000082FF, Command gives (0x82FF >> 8) & 0x7F = 2 and
                // IsResponse gives (0x82FF >> 15) & 1 = 1.
                return (value >> loc) & mask;
            }

            /// <summary>
            /// Sets the field value in a dword
            /// </summary>
            /// <param name="data"></param>
            /// <param name="value"></param>
            /// <param name="loc"></param>
            /// <param name="mask"></param>
            private void setDataField(ref UInt32 data, UInt32 value, int loc, UInt32 mask)
            {
                // The masked value is ORed in at its offset and nothing is cleared first, so the
                // field reads back exactly only when its bits were still zero, as on a new header.
                data = data | ((value & mask) << loc);
            }

            public UInt32 GroupId
            {
                get
                {
                    return GetDataField(this.data, GROUP_ID_LOCATION, GROUP_ID_MASK);
                }

                set
                {
                    this.setDataField(ref this.data, value, GROUP_ID_LOCATION, GROUP_ID_MASK);
                }
            }

            public UInt32 Command
            {
                get
                {
                    return GetDataField(this.data, COMMAND_LOCATION, COMMAND_MASK);
                }

                set
                {
                    this.setDataField(ref this.data, value, COMMAND_LOCATION, COMMAND_MASK);
                }
            }

            public bool IsResponse
            {
                get
                {
                    if (1 != GetDataField(this.data, IS_RESPONSE_LOCATION, IS_RESPONSE_MASK))
                        return false;
                    return true;
                }

                set
                {
                    this.setDataField(ref this.data, (UInt32)(value == true ? 1 : 0), IS_RESPONSE_LOCATION, IS_RESPONSE_MASK);
                }
            }

            public UInt32 Result
            {
                get
                {
                    return GetDataField(this.data, RESULT_LOCATION, RESULT_MASK);
                }

                set
                {
                    this.setDataField(ref this.data, value, RESULT_LOCATION, RESULT_MASK);
                }
            }
        }

        /// <summary>
        /// A request is the header alone, 4 bytes.
        /// </summary>
        public struct GEN_GET_FW_VERSION
        {
            public MKHI_MSG_HEADER header;

            public byte[] ToBytes()
            {
                return GetBytes(this);
            }

            public void SetBytes(byte[] data)
            {
                MkhiHeci.SetBytes(data, ref this);
            }
        }

        /// <summary>
        /// 4 header bytes plus three 8-byte blocks make 28 bytes, the length
        /// ParseGetVersionResponse tests for this layout.
        /// </summary>
        public struct GEN_GET_FW_VERSION_ACK
        {
            public MKHI_MSG_HEADER header;
            public FW_VERSION version;

            public byte[] ToBytes()
            {
                return GetBytes(this);
            }

            public void SetBytes(byte[] data)
            {
                // Because this is a struct, passing this by ref makes MkhiHeci.SetBytes overwrite
                // the caller's own variable. The name is qualified so it does not resolve to this
                // method.
                MkhiHeci.SetBytes(data, ref this);
            }
        }

        /// <summary>
        /// 4 header bytes plus two 8-byte blocks make 20 bytes, the length ParseGetVersionResponse
        /// tests for this layout.
        /// </summary>
        public struct GEN_GET_FW_VERSION_ACK_SPS
        {
            public MKHI_MSG_HEADER header;
            public FW_VERSION_SPS version;

            public byte[] ToBytes()
            {
                return GetBytes(this);
            }

            public void SetBytes(byte[] data)
            {
                MkhiHeci.SetBytes(data, ref this);
            }
        }

        public struct FWCAPS_GET_RULE
        {
            public MKHI_MSG_HEADER header;
            public UInt16 RuleTypeId;
            public byte FeatureId;
            public byte Reserved;

            public byte[] ToBytes()
            {
                return GetBytes(this);
            }

            public void SetBytes(byte[] data)
            {
                MkhiHeci.SetBytes(data, ref this);
            }
        }

        /// <summary>
        /// Pack = 1 puts RuleData right after RuleDataLen at offset 9, for 13 bytes in all. Default
        /// alignment would pad it to offset 12 and 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FWCAPS_GET_RULE_ACK
        {
            public MKHI_MSG_HEADER header;
            public UInt16 RuleTypeId;
            public byte FeatureId;
            public byte Reserved;

            public byte RuleDataLen;
            public UInt32 RuleData;

            public byte[] ToBytes()
            {
                return GetBytes(this);
            }

            public void SetBytes(byte[] data)
            {
                MkhiHeci.SetBytes(data, ref this);
            }
        }

        public struct FW_VERSION
        {
            public FW_VERSION_BLOCK Code;
            public FW_VERSION_BLOCK NFTP;
            public FW_VERSION_BLOCK FITC;
        };

        /// <summary>
        /// Two 16-bit fields, two bytes and two 16-bit fields give 8 bytes with no padding. MajorLo
        /// is what Versions tests for a nonzero value to decide IsSps.
        /// </summary>
        public struct FW_VERSION_BLOCK
        {
            public UInt16 Minor;
            public byte MajorHi;
            public byte MajorLo;
            public UInt16 BuildNo;
            public UInt16 HotFix;
        };

        public struct FW_VERSION_SPS
        {
            public FW_VERSION_BLOCK Code;
            public FW_VERSION_BLOCK NFTP;
        };

        private const byte MkhiGetFwVersionCommandId = 0x02;
        private const byte MkhiGenGroupId = 0xFF;

        /// <summary>
        /// Group 0xFF sets bits 0-7 and command 2 is shifted to bits 8-14, so the header word is
        /// 0x000002FF, sent as FF 02 00 00 on a little-endian machine.
        /// </summary>
        public byte[] PrepareGetVersionRequest()
        {
            GEN_GET_FW_VERSION msg = new GEN_GET_FW_VERSION();
            msg.header.GroupId = MkhiGenGroupId;
            msg.header.Command = MkhiGetFwVersionCommandId;
            return msg.ToBytes();
        }

        /// <summary>
        /// A null buf throws on buf.Length. Any length other than 20 or 28 returns null.
        /// </summary>
        public Versions ParseGetVersionResponse(byte[] buf)
        {
            GEN_GET_FW_VERSION_ACK versionAck = new GEN_GET_FW_VERSION_ACK();
            GEN_GET_FW_VERSION_ACK_SPS versionAckSps = new GEN_GET_FW_VERSION_ACK_SPS();
            Versions versions = new Versions();

            // SPS response size
            if (buf.Length == 20)
            {
                versionAckSps.SetBytes(buf);

                // The reply must have the response bit set and echo the request's group and
                // command. The Result field is not checked.
                if (!versionAckSps.header.IsResponse ||
                    (versionAckSps.header.GroupId != MkhiGenGroupId) ||
                    (versionAckSps.header.Command != MkhiGetFwVersionCommandId))
                {
                    return null;
                }

                // SetOperational sets IsSps from the Code block's MajorLo, and that value decides
                // whether a recovery version is read.
                versions.SetOperational(versionAckSps.version.Code);

                if (versions.IsSps)
                {
                    // SetRecovery sets IsSps again, now from the NFTP block's MajorLo.
                    versions.SetRecovery(versionAckSps.version.NFTP);
                }

                return versions;
            }

            // SODP response size
            if (buf.Length == 28)
            {
                versionAck.SetBytes(buf);

                if (!versionAck.header.IsResponse ||
                    (versionAck.header.GroupId != MkhiGenGroupId) ||
                    (versionAck.header.Command != MkhiGetFwVersionCommandId))
                {
                    return null;
                }

                // Only the Code and NFTP blocks are read. FITC is parsed but not passed on.
                versions.SetOperational(versionAck.version.Code);

                if (versions.IsSps)
                {
                    versions.SetRecovery(versionAck.version.NFTP);
                }

                return versions;
            }

            return null;
        }
    }
}
