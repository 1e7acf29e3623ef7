using System.Collections.Generic;

namespace DiscoveryTool
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Net.NetworkInformation;


    /// <summary>
    /// General helpers. The pooled writers, streams and builders are shared process-wide behind
    /// locks.
    /// </summary>
    public class Utils
    {
        private static String GetLocalFqdnCache = null;

        // Convert numbers to string
        // Recycled Instances
        public static string[] PowerStatesShort = new string[] { "S0", "S1", "S2", "S3", "S4", "S5", "S4/S5", "OFF", "S1/S3", "S1/S4", "OFF", "ON", "OFF", "#13", "#14", "#15", "N/A" };
        /// <summary>
        /// Recycled objects go back to these stacks. A caller must not use an object after
        /// recycling it, since the next Get can hand it to another caller.
        /// </summary>
        static private System.Collections.Generic.Stack<System.IO.BinaryWriter> BinaryWriteRecycleList = new System.Collections.Generic.Stack<System.IO.BinaryWriter>();
        static private System.Collections.Generic.Stack<System.IO.MemoryStream> MemoryStreamRecycleList = new System.Collections.Generic.Stack<System.IO.MemoryStream>();
        static private System.Collections.Generic.Stack<System.Text.StringBuilder> StringBuilderRecycleList = new System.Collections.Generic.Stack<System.Text.StringBuilder>();

        // Search in a byte array
        public static int FindInByteArray(Byte[] Haystack, Byte[] Needle)
        {
            int i;
            int start = -1;
            int match = 0;

            // On a partial mismatch, i resets to start and the loop increment resumes one past it,
            // so overlapping matches are found. Example: needle 1,1,2 in 1,1,1,2 returns 1. An
            // empty needle throws once the haystack has any byte.
            for (i = 0; i < Haystack.Length; i++)
            {
                if (Haystack[i] == Needle[match])
                {
                    if (match == 0) { start = i; }
                    if (match == (Needle.Length - 1)) { return start; }
                    match++;
                }
                else
                {
                    if (match > 0) { i = start; }
                    start = -1; match = 0;
                }
            }

            return -1;
        }

        // Replace in a byte array
        public static Byte[] ReplaceInByteArray(byte[] original, int ptr, int len, byte[] replacement)
        {
            // Builds a new array and leaves original unchanged; a null replacement just deletes
            // the range. ptr and ptr+len must lie within original. Example: length 10, ptr 2, len
            // 3 and a 1-byte replacement give 8 bytes.
            MemoryStream newarr = new MemoryStream();
            newarr.Write(original, 0, ptr);
            if (replacement != null) { newarr.Write(replacement, 0, replacement.Length); }
            newarr.Write(original, ptr + len, original.Length - (ptr + len));
            return newarr.ToArray();
        }

        // Replace all in a byte array
        public static Byte[] ReplaceAllInByteArray(byte[] original, byte[] target, byte[] replacement)
        {
            // Each search restarts at index 0 of the updated array, so replacement must not
            // contain target or the loop never ends.
            for (int ptr = FindInByteArray(original, target); ptr >= 0; ptr = FindInByteArray(original, target)) { original = Utils.ReplaceInByteArray(original, ptr, target.Length, replacement); }
            return original;
        }

        public static Boolean is64Bit() { return System.IntPtr.Size == 8; }

        // BinaryWriter provides the ability to write primitive binary types (bool, byte, char, decimal, double, float, int, long, ... and more) to a Stream.
        // By default, the BinaryWriter does not perform buffering, which can cause performance problems when doing many writes.
        // By wrapping a BinaryWriter around a BufferedStream object, you can easily add buffering. However, in this case, you cannot use the BinaryWriter to directly write to the buffer.
        // To read back a BinaryWriter stream, use a BinaryReader.
        // BinaryWriter creation is resource consuming, this method allows for the creation/recycling of BinaryWriters and will allocate 32k initially.
        public static System.IO.BinaryWriter GetBinaryWriter()
        {
            // A pooled writer keeps its UTF-8 encoding and stream; the 32000-byte initial capacity
            // applies only to newly created ones.
            lock (BinaryWriteRecycleList) { return BinaryWriteRecycleList.Count == 0 ? new BinaryWriter(new System.IO.MemoryStream(32000), UTF8Encoding.UTF8) : BinaryWriteRecycleList.Pop(); }
        }

        // Recycle a BinaryWriter.
        // BinaryWriter creation is resource consuming, this method allows for the creation/recycling of BinaryWriters and will allocate 32k initially.
        public static void RecycleBinaryWriter(System.IO.BinaryWriter obj) { lock (BinaryWriteRecycleList) { ((MemoryStream)obj.BaseStream).SetLength(0); BinaryWriteRecycleList.Push(obj); } }

        // Recycled MemoryStream, resizable byte buffer.
        // Memory allocation is resource consuming, this method allows for the creation/recycling of MemoryStreams and will allocate 32k initially.
        public static MemoryStream GetMemoryStream()
        {
            lock (MemoryStreamRecycleList) { return MemoryStreamRecycleList.Count == 0 ? new MemoryStream(32000) : MemoryStreamRecycleList.Pop(); }
        }

        // Recycle a MemoryStream.
        // Memory allocation is resource consuming, this method allows for the creation/recycling of MemoryStreams and will allocate 32k initially.
        public static void RecycleMemoryStream(MemoryStream obj) { lock (MemoryStreamRecycleList) { obj.SetLength(0); MemoryStreamRecycleList.Push(obj); } }

        // Recycled StringBuilder, represents a mutable string of characters.
        // StringBuilder object creation is resource consuming, this method allows for the creation/recycling of StringBuilders and will allocate 16k initially.
        public static StringBuilder GetStringBuilder()
        {
            lock (StringBuilderRecycleList) { return StringBuilderRecycleList.Count == 0 ? new StringBuilder(16000) : StringBuilderRecycleList.Pop(); }
        }

        // Recycle a StringBuilder
        // StringBuilder object creation is resource consuming, this method allows for the creation/recycling of StringBuilders and will allocate 16k initially.
        public static void RecycleStringBuilder(StringBuilder obj) { lock (StringBuilderRecycleList) { obj.Length = 0; StringBuilderRecycleList.Push(obj); } }

        // Return our local FQDN. The Local host name is provided by DNS and can be requested in this way. If DNS is not loaded, we use Dns.GetHostName(). This may not be the FQDN so we attempt to convert it.
        public static String GetLocalFqdn()
        {
            // Only a found FQDN is cached; the null and localhost fallbacks are not, so later
            // calls try again.
            if (GetLocalFqdnCache != null) { return GetLocalFqdnCache; }
         
            IPHostEntry ipHost = null;
            // An empty name asks for the local host entry. A host name containing a dot is taken
            // as already fully qualified.
            try { ipHost = Dns.GetHostEntry(""); } catch (Exception) { }
            if ((ipHost != null) && (ipHost.HostName.IndexOf(".") > 0)) { GetLocalFqdnCache = ipHost.HostName; return GetLocalFqdnCache; }

            try
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                // Returns null here, unlike the localhost fallback, when the machine has no
                // network adapters.
                if (adapters.Length == 0) { return null; }
                // The first adapter with a non-empty DNS suffix supplies the domain. Example: host
                // pc1 with suffix corp.example gives pc1.corp.example.
                foreach (NetworkInterface adapter in adapters) { String fqdn = adapter.GetIPProperties().DnsSuffix; if ((fqdn != null) && (fqdn.Length > 0)) { GetLocalFqdnCache = Dns.GetHostName() + "." + fqdn; return GetLocalFqdnCache; } }
            }
            catch (Exception) { }
            return "localhost";
        }
    }
}
