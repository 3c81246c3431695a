using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ReSI.Extensions;

namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// An open session on a token: login, finding objects, reading their attributes and signing.
    /// </summary>
    public class Pkcs11Session : IDisposable
    {
        private readonly Pkcs11 _p11;

        public uint Id { get; }

        public Pkcs11Session(Pkcs11 p11, uint id)
        {
            _p11 = p11;
            Id = id;
        }

        /// <summary>
        /// A null PIN lets the reader ask for it on its own keypad.
        /// </summary>
        public void Login(Cku userType, string pin)
        {
            var bytes = pin == null ? null : Encoding.UTF8.GetBytes(pin);
            var result = Call("C_Login", () => _p11.NativeMethods.Login(Id, (uint)userType, bytes, bytes == null ? 0 : (uint)bytes.Length));
            if (result != Ckr.Ok && result != Ckr.UserAlreadyLoggedIn)
                throw new Pkcs11Exception("C_Login", result);
        }

        /// <summary>
        /// The handles of all objects whose attributes match the template.
        /// </summary>
        public List<Pkcs11ObjectHandle> FindAllObjects(List<Pkcs11ObjectAttribute> template)
        {
            var attributes = template.Select(a => a.ToNative()).ToArray();
            try
            {
                Check("C_FindObjectsInit", () => _p11.NativeMethods.FindObjectsInit(Id, attributes, (uint)attributes.Length));
                var found = new List<Pkcs11ObjectHandle>();
                var handles = new uint[32];
                while (true)
                {
                    uint count = 0;
                    Check("C_FindObjects", () => _p11.NativeMethods.FindObjects(Id, handles, (uint)handles.Length, ref count));
                    if (count == 0)
                        break;
                    found.AddRange(handles.Take((int)count).Select(h => new Pkcs11ObjectHandle(h)));
                }

                Check("C_FindObjectsFinal", () => _p11.NativeMethods.FindObjectsFinal(Id));
                return found;
            }
            finally
            {
                foreach (var attribute in attributes)
                {
                    Marshal.FreeHGlobal(attribute.Value);
                }
            }
        }

        /// <summary>
        /// The values of the attributes, in the order asked for; the lengths are asked first.
        /// </summary>
        public List<Pkcs11ObjectAttribute> GetAttributeValue(Pkcs11ObjectHandle handle, List<Cka> types)
        {
            var objectId = handle.ObjectId;
            var template = types.Select(t => new CkAttribute { Type = (uint)t }).ToArray();
            Check("C_GetAttributeValue", () => _p11.NativeMethods.GetAttributeValue(Id, objectId, template, (uint)template.Length));
            for (var i = 0; i < template.Length; i++)
            {
                template[i].Value = Marshal.AllocHGlobal((int)template[i].ValueLen);
            }

            try
            {
                Check("C_GetAttributeValue", () => _p11.NativeMethods.GetAttributeValue(Id, objectId, template, (uint)template.Length));
                return template.Select(a =>
                {
                    var value = new byte[a.ValueLen];
                    Marshal.Copy(a.Value, value, 0, value.Length);
                    return new Pkcs11ObjectAttribute((Cka)a.Type, value);
                }).ToList();
            }
            finally
            {
                foreach (var attribute in template)
                {
                    Marshal.FreeHGlobal(attribute.Value);
                }
            }
        }

        /// <summary>
        /// Signs the data with the key in one step, the signature's length asked first.
        /// </summary>
        public byte[] Sign(Pkcs11ObjectHandle key, Ckm mechanism, byte[] data)
        {
            var keyId = key.ObjectId;
            var ckMechanism = new CkMechanism { Mechanism = (uint)mechanism };
            Check("C_SignInit", () => _p11.NativeMethods.SignInit(Id, ref ckMechanism, keyId));
            uint length = 0;
            Check("C_Sign", () => _p11.NativeMethods.Sign(Id, data, (uint)data.Length, null, ref length));
            var signature = new byte[length];
            Check("C_Sign", () => _p11.NativeMethods.Sign(Id, data, (uint)data.Length, signature, ref length));
            return signature.Take((int)length).ToArray();
        }

        public void Close()
        {
            Call("C_CloseSession", () => _p11.NativeMethods.CloseSession(Id));
        }

        public void Dispose()
        {
            Close();
        }

        private void Check(string method, Func<Ckr> call)
        {
            var result = Call(method, call);
            if (result != Ckr.Ok)
                throw new Pkcs11Exception(method, result);
        }

        private static Ckr Call(string method, Func<Ckr> call)
        {
            if (!TimeoutHelper.TryExecute(call, Pkcs11.Timeout, out var result))
                throw new Pkcs11Exception(method, Ckr.Timeout);
            return result;
        }
    }

    /// <summary>
    /// A token object found in a session.
    /// </summary>
    public class Pkcs11ObjectHandle
    {
        public Pkcs11ObjectHandle(uint objectId)
        {
            ObjectId = objectId;
        }

        public uint ObjectId { get; }
    }

    /// <summary>
    /// An attribute of a token object: its type and value bytes (little-endian for numbers).
    /// </summary>
    public class Pkcs11ObjectAttribute
    {
        public Pkcs11ObjectAttribute(Cka type, byte[] value)
        {
            Type = type;
            Value = value;
        }

        public Pkcs11ObjectAttribute(Cka type, Cko value) : this(type, BitConverter.GetBytes((uint)value))
        {
        }

        public Cka Type { get; }

        public byte[] Value { get; }

        public byte[] GetValueAsByteArray() => Value;

        public string GetValueAsString() => Encoding.UTF8.GetString(Value).TrimEnd('\0', ' ');

        /// <summary>
        /// The value is copied to unmanaged memory, which the caller frees.
        /// </summary>
        internal CkAttribute ToNative()
        {
            var pointer = Marshal.AllocHGlobal(Value.Length);
            Marshal.Copy(Value, 0, pointer, Value.Length);
            return new CkAttribute { Type = (uint)Type, Value = pointer, ValueLen = (uint)Value.Length };
        }
    }
}
