/*
 * Wraps one PKCS#11 slot, identified by its numeric ID, around the shared Pkcs11 object's native
 * methods. Each query or session open runs through TimeoutHelper.TryExecute with Pkcs11.Timeout. A
 * timeout is reported as a Pkcs11Exception carrying Ckr.Timeout, and any other non-Ok return code
 * as a Pkcs11Exception carrying that code. Successful native structures are copied into
 * Pkcs11SlotInfo or Pkcs11TokenInfo, and Pkcs11TokenFlags decodes a token's flag word into
 * booleans.
 */
using System;
using System.Text;
using ReSI.Extensions;

namespace ReSI.SSH.Pkcs11
{
    public class Pkcs11Slot
    {
        private readonly Pkcs11 _p11;

        public uint Id { get; set; }

        public Pkcs11Slot(Pkcs11 p11, uint id)
        {
            Id = id;
            _p11 = p11;
        }

        public Pkcs11SlotInfo GetSlotInfo()
        {
            var info = new CkSlotInfo();
            Ckr result;
            // The first check catches a native call that did not finish within Pkcs11.Timeout;
            // only a call that finished has its own return code checked below.
            if (!TimeoutHelper.TryExecute(() => _p11.NativeMethods.GetSlotInfo(Id, ref info), Pkcs11.Timeout, out result))
                throw new Pkcs11Exception("GetSlotInfo", Ckr.Timeout);

            if (result != Ckr.Ok)
                throw new Pkcs11Exception("GetSlotInfo", result);

            return new Pkcs11SlotInfo(Id, info);
        }

        public Pkcs11TokenInfo GetTokenInfo()
        {
            var info = new CkTokenInfo();
            Ckr result;
            if (!TimeoutHelper.TryExecute(() => _p11.NativeMethods.GetTokenInfo(Id, ref info), Pkcs11.Timeout, out result))
                throw new Pkcs11Exception("GetTokenInfo", Ckr.Timeout);

            if (result != Ckr.Ok)
            {
                throw new Pkcs11Exception("GetTokenInfo", result);
            }
            return new Pkcs11TokenInfo(Id, info);
        }

        public Pkcs11Session CreateSession(bool @readonly)
        {
            // 4 is the PKCS#11 CKF_SERIAL_SESSION bit, which the standard requires on every
            // OpenSession; 2 is CKF_RW_SESSION, so a writable session uses flags 6 and a read-only
            // one stays at 4.
            uint flags = 4;

            if (!@readonly)
            {
                flags |= 2;
            }

            uint sessionId = 0;
            Ckr result;
            // No application pointer or notify callback is passed, so the library has no callback
            // to report session events through.
            if (!TimeoutHelper.TryExecute(() => _p11.NativeMethods.OpenSession(Id, flags, IntPtr.Zero, IntPtr.Zero, ref sessionId), Pkcs11.Timeout, out result))
                throw new Pkcs11Exception("OpenSession", Ckr.Timeout);

            if (result != Ckr.Ok)
            {
                throw new Pkcs11Exception("OpenSession", result);
            }

            // The session shares this slot's Pkcs11 instance and is closed through CloseSession or
            // its own Close.
            return new Pkcs11Session(_p11, sessionId);
        }

        public void CloseSession(Pkcs11Session session)
        {
            session.Close();
        }
    }

    public class Pkcs11SlotInfo
    {
        public readonly uint Id;
        public readonly string Description;
        public readonly string ManufacturerId;
        /// <summary>
        /// Raw slot flag bits, kept undecoded.
        /// </summary>
        public readonly uint Flags;
        public readonly string HardwareVersion;
        public readonly string FirmwareVersion;

        internal Pkcs11SlotInfo(uint slotId, CkSlotInfo info)
        {
            Id = slotId;
            // PKCS#11 pads these fixed-length text fields with blanks, so TrimEnd strips the
            // trailing spaces after UTF-8 decoding.
            Description = Encoding.UTF8.GetString(info.Description).TrimEnd();
            ManufacturerId = Encoding.UTF8.GetString(info.ManufacturerId).TrimEnd();
            Flags = info.Flags;
            HardwareVersion = info.HardwareVersion.ToString();
            FirmwareVersion = info.FirmwareVersion.ToString();
        }
    }

    /// <summary>
    /// Read-only view of a token's flag word; each property is true only when every bit of its CKF
    /// mask is set in that word.
    /// </summary>
    public class Pkcs11TokenFlags
    {
        private readonly uint _flags;

        public bool LoginRequired
        {
            get
            {
                return (_flags & CKF.CKF_LOGIN_REQUIRED) == CKF.CKF_LOGIN_REQUIRED;
            }
        }

        public bool UserPinLocked
        {
            get
            {
                return (_flags & CKF.CKF_USER_PIN_LOCKED) == CKF.CKF_USER_PIN_LOCKED;
            }
        }

        public bool TokenInitialized
        {
            get
            {
                return (_flags & CKF.CKF_TOKEN_INITIALIZED) == CKF.CKF_TOKEN_INITIALIZED;
            }
        }

        public bool ProtectedAuthenticationPath
        {
            get
            {
                return (_flags & CKF.CKF_PROTECTED_AUTHENTICATION_PATH) == CKF.CKF_PROTECTED_AUTHENTICATION_PATH;
            }
        }

        internal Pkcs11TokenFlags(uint flags)
        {
            this._flags = flags;
        }
    }
}
