using System.Runtime.InteropServices;

namespace CallControl.Plugin.Jabber
{
    public static class JabberUtils
    {
        /// <summary>
        /// Returns the message's wire frame, or an empty array when it cannot be marshalled (the caller then skips
        /// sending).
        /// </summary>
        public static byte[] SerializeJabberMessage(JabberMessage jabberMessage)
        {
            int size = Marshal.SizeOf<JabberMessage>();
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(jabberMessage, buffer, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                Marshal.DestroyStructure<JabberMessage>(buffer);
                return bytes;
            }
            catch (ArgumentException)
            {
                return [];
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Rebuilds a message from one wire frame; a frame of another size throws ArgumentException.
        /// </summary>
        public static JabberMessage DeserializeJabberMessage(byte[] messageBytes)
        {
            int size = Marshal.SizeOf<JabberMessage>();
            if (messageBytes.Length != size)
            {
                throw new ArgumentException($"A Jabber message is {size} bytes, not {messageBytes.Length}", nameof(messageBytes));
            }

            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(messageBytes, 0, buffer, size);
                return Marshal.PtrToStructure<JabberMessage>(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
