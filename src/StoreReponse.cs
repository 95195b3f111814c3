/*
 * Wraps the native list of certificates returned by a CertStore lookup and hands them out by
 * index. CertificatesSize reports the count. CertificatesAt wraps the entry as a Certificate,
 * registers it with the Manager, passes the Manager on, and throws ValriFenException if the
 * certificate's exception handler holds an error.
 */
using System;
using System.Runtime.InteropServices;
using static obbeto.NativeMethods;

namespace obbeto
{
    public class StoreReponse : SafeHandle, IManagerAware
    {
        protected internal StoreReponse(IntPtr pointer) : base(IntPtr.Zero, true)
        {
            handle = pointer;
        }

        public ValriFenResourceManager_UsingClauseRequired Manager { get; set; }

        public override bool IsInvalid => (handle == IntPtr.Zero);

        /// <summary>
        /// The Certificate constructor reads its text properties before the error check, and the
        /// certificate is registered before it, so a failed index still leaves a registered object
        /// behind.
        /// </summary>
        public Certificate CertificatesAt(int index)
        {
            Certificate certificate = new Certificate(NativeMethods.ClassCall(handle, (int)ClassId.STORE_RESPONSE, (int)StoreResponseMethod.CERTIFICATES_AT, index));
            
            Manager._createdSafeHandles.Add(certificate); // maps object to be destroyed

            // Needed because Certificate.GetBytes registers its Result through this manager.
            certificate.Manager = Manager;
            
            IntPtr excptrFromCertificate = NativeMethods.ClassCall(certificate.DangerousGetHandle(), (int)ClassId.CERT, (int)CertMethod.GET_EXCEPTION);
            try 
            {
                if (NativeMethods.ClassCall(excptrFromCertificate, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromCertificate, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromCertificate, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                NativeMethods.freeExceptionHandler(excptrFromCertificate);    
            }
            
            return certificate;
        }

        public int CertificatesSize()
        {
            return NativeMethods.ClassCall(handle, (int)ClassId.STORE_RESPONSE, (int)StoreResponseMethod.CERTIFICATES_SIZE).ToInt32();
        }

        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                NativeMethods.freeStoreResponse(handle);
                handle = IntPtr.Zero;
            }
            return true;
        }
    }
}
