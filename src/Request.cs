/*
 * Builds a native request by creating the native object, attaching a certificate, collecting
 * configuration entries and image settings, and adding files. Each added file comes back as a
 * RequestFile. The methods that add files or set images read a native exception handler after the
 * call and throw ValriFenException when it holds an error. The other configuration setters return
 * with no error check. Added files are registered in Manager's _createdSafeHandles, so Manager
 * must be assigned before the first AddFile call, and the finished request is passed to
 * Service.process.
 */
using System;
using System.Runtime.InteropServices;
using static obbeto.NativeMethods;

namespace obbeto
{
    public class Request : SafeHandle, IManagerAware
    {
        /// <summary>
        /// Zero is the invalid value and the handle is owned, so a zero pointer from newRequest
        /// leaves the request invalid and never freed.
        /// </summary>
        public Request() : base(IntPtr.Zero, true)
        {
            handle = NativeMethods.newRequest();
        }

        public ValriFenResourceManager_UsingClauseRequired Manager { get; set; }

        public override Boolean IsInvalid => (handle == IntPtr.Zero);

        /// <summary>
        /// DangerousGetHandle hands over the raw pointer without adding a reference, so nothing
        /// here stops the Certificate from being released while the request still holds that
        /// pointer. No error check follows this call.
        /// </summary>
        public void SetCertificate(Certificate cert)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.SET_CERTIFICATE, cert.DangerousGetHandle()); // passing external handle
        }
        
        /// <summary>
        /// No exception handler is read after this call, so this method does not surface any native
        /// failure from it.
        /// </summary>
        public void ConfigurationAdd(string conf)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.CONFIGURATION_ADD, conf); 
        }

        /// <summary>
        /// The error is read from the new RequestFile's own handler, not from the request's. The
        /// file is registered before that check, so it stays in the manager's collection even when
        /// ValriFenException is thrown.
        /// </summary>
        public RequestFile AddFileFromPath(string path)
        {
            RequestFile requestFile = new RequestFile(NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.ADD_FILE_FROM_PATH, path));

            Manager._createdSafeHandles.Add(requestFile); // maps object to be destroyed
            
            IntPtr excptrFromRequestFile = NativeMethods.ClassCall(requestFile.DangerousGetHandle(), (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.GET_EXCEPTION);
            try 
            {
                // A return of 0 from EMPTY means an error is recorded, and its message and key
                // become the ValriFenException.
                if (NativeMethods.ClassCall(excptrFromRequestFile, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromRequestFile, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromRequestFile, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                // Freed on both the error path and the success path, since each call fetches its
                // own handler pointer.
                NativeMethods.freeExceptionHandler(excptrFromRequestFile);   
            }

            return requestFile;
        }

        /// <summary>
        /// Same steps as AddFileFromPath, with the byte array passed straight to the native call
        /// and the result checked through the new RequestFile's handler.
        /// </summary>
        public RequestFile AddFile(byte[] data)
        {
            
            RequestFile requestFile = new RequestFile(NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.ADD_FILE, data));

            Manager._createdSafeHandles.Add(requestFile); // maps object to be destroyed
            
            IntPtr excptrFromRequestFile = NativeMethods.ClassCall(requestFile.DangerousGetHandle(), (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.GET_EXCEPTION);
            
            try 
            {
                if (NativeMethods.ClassCall(excptrFromRequestFile, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromRequestFile, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromRequestFile, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                NativeMethods.freeExceptionHandler(excptrFromRequestFile);   
            }

            return requestFile;
        }

        /// <summary>
        /// Same steps as AddFileFromPath, with the text handed to the native side as given. Any
        /// native failure shows up only through the RequestFile's exception handler.
        /// </summary>
        public RequestFile AddFileBase64(string base64Data)
        {
          
            RequestFile requestFile = new RequestFile(NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.ADD_FILE_BASE64, base64Data));

            Manager._createdSafeHandles.Add(requestFile); // maps object to be destroyed
            
            IntPtr excptrFromRequestFile = NativeMethods.ClassCall(requestFile.DangerousGetHandle(), (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.GET_EXCEPTION);
            try 
            {
                if (NativeMethods.ClassCall(excptrFromRequestFile, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromRequestFile, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromRequestFile, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                NativeMethods.freeExceptionHandler(excptrFromRequestFile);   
            }

            return requestFile;
        }

        /// <summary>
        /// Unlike the AddFile methods, this returns nothing. The error check reads the request's
        /// own GET_EXCEPTION handler after the setter has run.
        /// </summary>
        public void  ConfigurationSetImageBase64(String base64Data)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.CONFIGURATION_SET_IMAGE_BASE64, base64Data);
            
            var excptrFromRequest = NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.GET_EXCEPTION);
            try 
            {
                if (NativeMethods.ClassCall(excptrFromRequest, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromRequest, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromRequest, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                NativeMethods.freeExceptionHandler(excptrFromRequest);    
            }
        }

        /// <summary>
        /// Same check as ConfigurationSetImageBase64, with raw image bytes instead of text.
        /// </summary>
        public void ConfigurationSetImage(byte[] data)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.CONFIGURATION_SET_IMAGE, data);
            
            var excptrFromRequest = NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.GET_EXCEPTION);
            try 
            {
                if (NativeMethods.ClassCall(excptrFromRequest, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromRequest, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromRequest, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                NativeMethods.freeExceptionHandler(excptrFromRequest);    
            }
        }

        /// <summary>
        /// Same check as ConfigurationSetImageBase64, with the path passed to the native side
        /// unchanged.
        /// </summary>
        public void ConfigurationSetImageFromPath(string path)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.CONFIGURATION_SET_IMAGE_FROM_PATH, path);
            
            var excptrFromRequest = NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.GET_EXCEPTION);
            try 
            {
                if (NativeMethods.ClassCall(excptrFromRequest, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromRequest, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromRequest, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                NativeMethods.freeExceptionHandler(excptrFromRequest);    
            }
        }

       
        /// <summary>
        /// Coordinates and the pages text go straight to the native request, with no exception
        /// handler read afterwards.
        /// </summary>
        public void ConfigurationAddPosition(double x, double y, string pages)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.CONFIGURATION_ADD_POSITION, x, y, pages);
        }

        /// <summary>
        /// Width, height and scale are passed with the position in the order the native call
        /// expects, and there is no error check.
        /// </summary>
        public void ConfigurationAddAdvancedPosition(double x, double y, double width, double height, double scale, string pages)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.CONFIGURATION_ADD_ADVANCED_POSITION, x, y, width, height, scale, pages);
        }

        /// <summary>
        /// The placeholder text comes first, ahead of the geometry, and no error check follows.
        /// </summary>
        public void ConfigurationUsePlaceHolder(string placeHolder, double x, double y, double width, double height, double scale)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST, (int)RequestMethod.CONFIGURATION_USE_PLACEHOLDER, placeHolder, x, y, width, height, scale);
        }

        /// <summary>
        /// Zeroing after freeRequest keeps a second release from freeing the native request twice.
        /// Returning true always reports success.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                NativeMethods.freeRequest(handle);
                handle = IntPtr.Zero;
            }
            return true;
        }

    }
}
