/*
 * Wraps a native certificate store handle and turns its lookups into managed Certificate and
 * StoreReponse objects. Each lookup follows the same steps. It asks the native store for a new
 * object, adds it to the shared Manager's _createdSafeHandles and passes the Manager on. It then
 * reads that object's native exception handler: if the handler holds an error, its message and key
 * are thrown as a ValriFenException, otherwise the object is returned. Manager must be assigned
 * before any lookup, because every lookup dereferences it.
 */
using System;
using System.Runtime.InteropServices;
using static obbeto.NativeMethods;

namespace obbeto
{
    public class CertStore : SafeHandle, IManagerAware
    {
        /// <summary>
        /// The base call sets zero as the invalid value and takes ownership. The pointer from the
        /// native constructor is stored afterwards, so a zero result leaves the store invalid and
        /// ReleaseHandle never runs for it.
        /// </summary>
        public CertStore() : base(IntPtr.Zero, true)
        {
            handle = NativeMethods.newCertStore();
        }

        public ValriFenResourceManager_UsingClauseRequired Manager { get; set; }

        public override Boolean IsInvalid => (handle == IntPtr.Zero);

        /// <summary>
        /// The Certificate constructor reads its seven text properties from the returned handle
        /// before the error check below runs, so a failed lookup is reported only after those
        /// reads.
        /// </summary>
        public Certificate GetCertificateByFingerprint(string fingerprint)
        {
            Certificate certificate = new Certificate(NativeMethods.ClassCall(handle, (int)ClassId.CERT_STORE, (int)CertStoreMethod.GET_CERTIFICATE_BY_FINGERPRINT, fingerprint));
            
            // Registration comes before the error check, so a certificate whose lookup failed is
            // already in the manager's collection when the exception leaves this method.
            Manager._createdSafeHandles.Add(certificate); // maps object to be destroyed

            // The certificate needs the manager because its GetBytes registers the Result it
            // creates there.
            certificate.Manager = Manager;
            
            IntPtr excptrFromCertificate = NativeMethods.ClassCall(certificate.DangerousGetHandle(), (int)ClassId.CERT, (int)CertMethod.GET_EXCEPTION);
            try 
            {
                // EMPTY returning 0 means the handler holds an error. Any other value counts as no
                // error, and the certificate is returned.
                if (NativeMethods.ClassCall(excptrFromCertificate, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromCertificate, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromCertificate, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    // PtrToStringAnsi copies the native text into managed strings, so they stay
                    // valid after the handler is freed in the finally block.
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                // Runs on both paths, so the handler is freed even when ValriFenException is thrown.
                NativeMethods.freeExceptionHandler(excptrFromCertificate);    
            }
            
            return certificate;
        }

        /// <summary>
        /// Follows the same register, hand over manager, check and free steps as
        /// GetCertificateByFingerprint. Here the error is read through the store response's own
        /// GET_EXCEPTION. The manager must be set on the response because its CertificatesAt
        /// dereferences it.
        /// </summary>
        public StoreReponse GetCertificates()
        {
            StoreReponse storeReponse = new StoreReponse(NativeMethods.ClassCall(handle, (int)ClassId.CERT_STORE, (int)CertStoreMethod.GET_CERTIFICATES));
            
            Manager._createdSafeHandles.Add(storeReponse); // maps object to be destroyed
            
            storeReponse.Manager = this.Manager; // passes store manager to response
            
            IntPtr excptrFromStoreResponse = NativeMethods.ClassCall(storeReponse.DangerousGetHandle(), (int)ClassId.STORE_RESPONSE, (int)StoreResponseMethod.GET_EXCEPTION);
            try 
            {
                if (NativeMethods.ClassCall(excptrFromStoreResponse, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromStoreResponse, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromStoreResponse, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                NativeMethods.freeExceptionHandler(excptrFromStoreResponse);    
            }
            
            return storeReponse;
        }

        /// <summary>
        /// Path and password go unchanged to the native store. Any native failure for this call is
        /// reported only through the response's exception handler, checked below.
        /// </summary>
        public StoreReponse GetCertificatesFromFilePath(string path, string password)
        {
            StoreReponse storeReponse = new StoreReponse(NativeMethods.ClassCall(handle, (int)ClassId.CERT_STORE, (int)CertStoreMethod.GET_CERTIFICATES_FROM_FILE_PATH, path, password));
            
            Manager._createdSafeHandles.Add(storeReponse); // maps object to be destroyed

            storeReponse.Manager = this.Manager; // passes store manager to response
            
            IntPtr excptrFromStoreResponse = NativeMethods.ClassCall(storeReponse.DangerousGetHandle(), (int)ClassId.STORE_RESPONSE, (int)StoreResponseMethod.GET_EXCEPTION);
            try 
            {
                if (NativeMethods.ClassCall(excptrFromStoreResponse, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromStoreResponse, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromStoreResponse, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                NativeMethods.freeExceptionHandler(excptrFromStoreResponse);    
            }

            return storeReponse;
        }

        /// <summary>
        /// Freeing and then zeroing the handle makes IsInvalid true, so a repeated call skips
        /// freeCertStore. Returning true tells SafeHandle the release always succeeded.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                NativeMethods.freeCertStore(handle);
                handle = IntPtr.Zero;
            }
            return true;
        }
    }
}
