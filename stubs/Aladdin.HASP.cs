// Stand-in for the Aladdin.HASP dongle runtime, a device that these machines lack.
// No key is attached: Login and GetInfo refuse, so the licence check stays in force.
// Only a test's own call to Hasp.AttachSimulatedKey attaches a simulated key.
using System.Text;

namespace Aladdin.HASP
{
    public enum HaspStatus { StatusOk, KeyNotFound, NotLoggedIn, InvalidParameter, BrokenSession, LocalCommErr, AlreadyLoggedIn }

    public enum HaspFileId { ReadWrite }

    public class HaspFeature
    {
        public static readonly HaspFeature Default = new HaspFeature();
    }

    public class Hasp
    {
        public const string SessionInfo = "<haspformat format=\"sessioninfo\"/>";

        private class Key
        {
            public string Id;
            public byte[] Memory = new byte[16];
        }

        private static Key attached;
        private Key session;

        /// <summary>
        /// The feature is ignored here, whereas a real Hasp logs into the feature it is given.
        /// </summary>
        public Hasp(HaspFeature feature)
        {
        }

        // Test-only: attaches a key with this id whose memory holds memo (16 characters), encrypted as the key holds it;
        // a null id removes the key.
        public static void AttachSimulatedKey(string id, string memo)
        {
            if (id == null)
            {
                attached = null;
                return;
            }
            Key key = new Key { Id = id };
            Encoding.ASCII.GetBytes(memo, 0, 16, key.Memory, 0);
            Transform(key, key.Memory, 1);
            attached = key;
        }

        private bool LoggedIn
        {
            get { return session != null && session == attached; }
        }

        private static string Info(Key key)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><hasp_info><hasp id=\"" + key.Id + "\" /></hasp_info>";
        }

        /// <summary>
        /// Vendor code and scope are ignored here, so any vendor code logs in while a key is
        /// attached; a real key refuses a vendor code that is not its own.
        /// </summary>
        public HaspStatus Login(string vendorCode, string scope)
        {
            if (attached == null) return HaspStatus.KeyNotFound;
            if (LoggedIn) return HaspStatus.AlreadyLoggedIn;
            session = attached;
            return HaspStatus.StatusOk;
        }

        public HaspStatus Logout()
        {
            if (!LoggedIn) return HaspStatus.NotLoggedIn;
            session = null;
            return HaspStatus.StatusOk;
        }

        public HaspStatus GetSessionInfo(string format, ref string info)
        {
            if (!LoggedIn) return HaspStatus.NotLoggedIn;
            info = Info(session);
            return HaspStatus.StatusOk;
        }

        public static HaspStatus GetInfo(string scope, string format, string vendorCode, ref string info)
        {
            Key key = attached;
            if (key == null) return HaspStatus.KeyNotFound;
            info = Info(key);
            return HaspStatus.StatusOk;
        }

        public HaspFile GetFile(HaspFileId fileId)
        {
            return new HaspFile(this);
        }

        /// <summary>
        /// Encrypt and Decrypt here only add or subtract byte shifts drawn from the key id, not a
        /// real key's cipher, so the bytes they give differ from those of real hardware.
        /// </summary>
        public HaspStatus Encrypt(byte[] data)
        {
            if (!LoggedIn) return HaspStatus.NotLoggedIn;
            Transform(session, data, 1);
            return HaspStatus.StatusOk;
        }

        public HaspStatus Decrypt(byte[] data)
        {
            if (!LoggedIn) return HaspStatus.NotLoggedIn;
            Transform(session, data, -1);
            return HaspStatus.StatusOk;
        }

        // Each byte is shifted by a non-zero amount drawn from the key's id and the byte's position.
        private static void Transform(Key key, byte[] data, int direction)
        {
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(data[i] + direction * (1 + (key.Id[i % key.Id.Length] * 7 + i * 13) % 255));
        }

        internal HaspStatus Copy(byte[] data, int offset, int length, bool write)
        {
            if (!LoggedIn) return HaspStatus.NotLoggedIn;
            if (offset < 0 || length < 0 || length > session.Memory.Length || offset + length > data.Length)
                return HaspStatus.InvalidParameter;
            if (write)
                System.Array.Copy(data, offset, session.Memory, 0, length);
            else
                System.Array.Copy(session.Memory, 0, data, offset, length);
            return HaspStatus.StatusOk;
        }
    }

    public class HaspFile
    {
        private readonly Hasp hasp;

        internal HaspFile(Hasp hasp)
        {
            this.hasp = hasp;
        }

        public HaspStatus Read(byte[] data, int offset, int length)
        {
            return hasp.Copy(data, offset, length, false);
        }

        public HaspStatus Write(byte[] data, int offset, int length)
        {
            return hasp.Copy(data, offset, length, true);
        }
    }
}
