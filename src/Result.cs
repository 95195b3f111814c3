/*
 * Wraps a native result and exposes its content in three ways: written to a file, encoded as
 * Base64 text, or copied into a managed byte array. SaveToFile is the only one that checks the
 * native exception handler afterwards and throws ValriFenException on error. Results come from
 * Response.ResultsAt and Certificate.GetBytes, which register them with the Manager.
 */
using System;
using System.Runtime.InteropServices;
using static obbeto.NativeMethods;

namespace obbeto
{
    public class Result : SafeHandle, IManagerAware
    {
        protected internal Result(IntPtr pointer) : base(IntPtr.Zero, true)
        {
            handle = pointer;
        }

        public ValriFenResourceManager_UsingClauseRequired Manager { get; set; }

        public override bool IsInvalid => (handle == IntPtr.Zero);

        /// <summary>
        /// Errors from the save are read from this result's own handler after the write call.
        /// </summary>
        public void SaveToFile(string path)
        {
             NativeMethods.ClassCall(handle, (int)ClassId.RESULT, (int)ResultMethod.SAVE_TO_FILE, path);

            var excptrFromResult = NativeMethods.ClassCall(handle, (int)ClassId.RESULT, (int)ResultMethod.GET_EXCEPTION);
            try 
            {
                if (NativeMethods.ClassCall(excptrFromResult, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromResult, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromResult, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                NativeMethods.freeExceptionHandler(excptrFromResult);    
            }
        }

        /// <summary>
        /// No error check is made, and a zero pointer from the native side yields null.
        /// </summary>
        public string EncodeToBase64()
        {
            return Marshal.PtrToStringAnsi(NativeMethods.ClassCall(handle, (int)ClassId.RESULT, (int)ResultMethod.ENCODE_TO_BASE64));
        }

        /// <summary>
        /// The length is read first and the pointer only when the length is positive, so a zero or
        /// negative length returns null, not an empty array. For example, length 0 gives null and
        /// length 5 gives a new 5-byte copy.
        /// </summary>
        public byte[] GetData()
        {
            byte[] managedArray = null;

            int dataLength = NativeMethods.ClassCall(handle, (int)ClassId.RESULT, (int)ResultMethod.DATA_LENGTH).ToInt32();
            
            if (dataLength > 0) 
            {
                IntPtr dataPtr = NativeMethods.ClassCall(handle, (int)ClassId.RESULT, (int)ResultMethod.DATA_POINTER);

                managedArray = new byte[dataLength];
                // Marshal.Copy copies the bytes, so the array stays usable after this Result is
                // released.
                Marshal.Copy(dataPtr, managedArray, 0, dataLength);
            }
            return managedArray;
        }

        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                NativeMethods.freeResult(handle);
                handle = IntPtr.Zero;
            }
            return true;
        }
    }
}
