/*
 * Wraps a native per-file entry of a request and applies image and position settings to that one
 * file. Image setters check the file's own native exception handler afterwards, throw
 * ValriFenException on error and free the handler either way. Position and placeholder setters
 * pass their values straight through with no check. Instances are built from pointers that
 * Request's AddFile methods return, and the class never reads its Manager.
 */
using System;
using System.Runtime.InteropServices;
using static obbeto.NativeMethods;

namespace obbeto
{
    public class RequestFile : SafeHandle, IManagerAware
    {
        /// <summary>
        /// Takes ownership of whatever pointer is given, so it is later freed with freeRequestFile.
        /// A zero pointer makes the instance invalid, and ReleaseHandle never runs for it.
        /// </summary>
        public RequestFile(IntPtr pointer) : base(IntPtr.Zero, true)
        {
            handle = pointer;
        }
        public ValriFenResourceManager_UsingClauseRequired Manager { get; set; }

        public override Boolean IsInvalid => (handle == IntPtr.Zero);

        /// <summary>
        /// These setters use the REQUEST_FILE class id on this file's handle, while Request's
        /// methods with the same names use the REQUEST class id on the request handle.
        /// </summary>
        public void ConfigurationSetImageBase64(String base64Data)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.CONFIGURATION_SET_IMAGE_BASE64, base64Data);
            
            var excptrFromRequestFile = NativeMethods.ClassCall(handle, (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.GET_EXCEPTION);

            try {
                // 0 from EMPTY means an error is recorded; any other value lets the method return
                // normally.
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
                // Released in finally so the handler fetched above is freed whether or not the
                // exception is raised.
                NativeMethods.freeExceptionHandler(excptrFromRequestFile);    
            }
        }

        public void ConfigurationSetImage(byte[] data)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.CONFIGURATION_SET_IMAGE, data);
            
            var excptrFromRequestFile = NativeMethods.ClassCall(handle, (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.GET_EXCEPTION);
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
        }
        
        public void ConfigurationSetImageFromPath(String path)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.CONFIGURATION_SET_IMAGE_FROM_PATH, path);
            
            var excptrFromRequestFile = NativeMethods.ClassCall(handle, (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.GET_EXCEPTION);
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
        }

        /// <summary>
        /// Values pass through unchanged, and no exception handler is read, so this method reports
        /// nothing on failure.
        /// </summary>
        public void ConfigurationAddPosition(double x, double y, string pages)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.CONFIGURATION_ADD_POSITION, x, y, pages);
        }

        public void ConfigurationAddAdvancedPosition(double x, double y, double width, double height, double scale, string pages)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.CONFIGURATION_ADD_ADVANCED_POSITION, x, y, width, height, scale, pages);
        }

        public void ConfigurationUsePlaceHolder(string placeHolder, double x, double y, double width, double height, double scale)
        {
            NativeMethods.ClassCall(handle, (int)ClassId.REQUEST_FILE, (int)RequestFileMethod.CONFIGURATION_USE_PLACEHOLDER, placeHolder, x, y, width, height, scale);
        }

        /// <summary>
        /// Zeroing after freeRequestFile makes repeated releases harmless, and true is always
        /// returned.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                NativeMethods.freeRequestFile(handle);
                handle = IntPtr.Zero;
            }
            return true;
        }

    }
}
