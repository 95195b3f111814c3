/*
 * Holds a native certificate handle and copies its descriptive text fields into managed properties
 * when constructed. The constructor is protected internal, so instances come from lookups such as
 * those in CertStore and StoreReponse, which also set Manager. Later calls go back to the native
 * handle: the fingerprint and flags are read on demand, and GetBytes produces a Result registered
 * with the Manager.
 */
using System;
using System.Runtime.InteropServices;
using static obbeto.NativeMethods;

namespace obbeto
{
    public class Certificate : SafeHandle, IManagerAware
    {
        
        public string Name { get; private set; }

        public string Cpf { get; private set; }

        public string Cnpj { get; private set; }
        
        public string IssuerName { get; private set; }

        public string ValidityNotAfter { get; private set; }

        public string ValidityNotBefore { get; private set; }

        public string SerialNumber { get; private set; }

        public ValriFenResourceManager_UsingClauseRequired Manager { get; set; }

        public override bool IsInvalid => (handle == IntPtr.Zero);

        /// <summary>
        /// Each property is read once here with PtrToStringAnsi, which yields null when the native
        /// side returns a zero pointer. Later changes on the native side do not update these
        /// values.
        /// </summary>
        protected internal Certificate(IntPtr pointer) : base(IntPtr.Zero, true)
        {
            handle = pointer;

            Name             = Marshal.PtrToStringAnsi(NativeMethods.ClassCall(handle, (int)ClassId.CERT, (int)CertMethod.NAME));
            Cpf              = Marshal.PtrToStringAnsi(NativeMethods.ClassCall(handle, (int)ClassId.CERT, (int)CertMethod.CPF));
            Cnpj             = Marshal.PtrToStringAnsi(NativeMethods.ClassCall(handle, (int)ClassId.CERT, (int)CertMethod.CNPJ));
            IssuerName       = Marshal.PtrToStringAnsi(NativeMethods.ClassCall(handle, (int)ClassId.CERT, (int)CertMethod.ISSUERNAME));
            ValidityNotAfter = Marshal.PtrToStringAnsi(NativeMethods.ClassCall(handle, (int)ClassId.CERT, (int)CertMethod.VALIDITY_NOTAFTER));
            ValidityNotBefore = Marshal.PtrToStringAnsi(NativeMethods.ClassCall(handle, (int)ClassId.CERT, (int)CertMethod.VALIDITY_NOTBEFORE));
            SerialNumber = Marshal.PtrToStringAnsi(NativeMethods.ClassCall(handle, (int)ClassId.CERT, (int)CertMethod.SERIAL_NUMBER));
            
        }

        public String GetFingerprint()
        {
            return Marshal.PtrToStringAnsi(NativeMethods.ClassCall(handle, (int)ClassId.CERT, (int)CertMethod.GET_FINGERPRINT));
        }    

        /// <summary>
        /// Only a native result of exactly 1 means true; 0, -1 or any other value gives false.
        /// </summary>
        public Boolean GetValueAsBoolean(String flag)
        {
            return NativeMethods.ClassCall(handle, (int)ClassId.CERT, (int)CertMethod.GET_VALUE_AS_BOOLEAN, flag).ToInt32() == 1;
        }

        /// <summary>
        /// Manager must be set first or this throws NullReferenceException. The returned Result
        /// gets no manager assigned.
        /// </summary>
        public Result GetBytes()
        {
            Result result = new Result(NativeMethods.ClassCall(handle, (int)ClassId.CERT, (int)CertMethod.GET_BYTES));
            
            Manager._createdSafeHandles.Add(result); // maps object to be destroyed

            return result;
        }

        /// <summary>
        /// Zeroing after freeCertificate makes a second release skip the native free, and the
        /// constant true reports success to SafeHandle.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                NativeMethods.freeCertificate(handle);
                handle = IntPtr.Zero;
            }
            return true;
        }
    }
}
