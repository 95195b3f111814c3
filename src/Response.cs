/*
 * Wraps the native response that Service.process produces and hands out its results one at a time.
 * ResultsSize reports the count from the native side. ResultsAt wraps each result in a Result,
 * registers it with the Manager, and throws ValriFenException if the result's exception handler
 * holds an error. Manager must be set before ResultsAt is called, as process does.
 */
using System;
using System.Runtime.InteropServices;
using static obbeto.NativeMethods;

namespace obbeto
{
    public class Response : SafeHandle, IManagerAware
    {
        /// <summary>
        /// Protected internal, so responses come from Service.process. The pointer becomes owned
        /// and is freed by ReleaseHandle.
        /// </summary>
        protected internal Response(IntPtr pointer) : base(IntPtr.Zero, true)
        {
            handle = pointer;
        }

        public Result ResultsAt(int index)
        {
            Result result = new Result(NativeMethods.ClassCall(handle, (int)ClassId.RESPONSE, (int)ResponseMethod.RESULTS_AT, index));
            
            Manager._createdSafeHandles.Add(result); // maps object to be destroyed
            
            // The check uses the new Result's handler, so an error tied to this index surfaces
            // only after the Result has been registered.
            IntPtr excptrFromResult = NativeMethods.ClassCall(result.DangerousGetHandle(), (int)ClassId.RESULT, (int)ResultMethod.GET_EXCEPTION);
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
            
            return result;
        }

        public int ResultsSize()
        {
            return NativeMethods.ClassCall(handle, (int)ClassId.RESPONSE, (int)ResponseMethod.RESULTS_SIZE).ToInt32();
        }

        public ValriFenResourceManager_UsingClauseRequired Manager { get; set; }

        public override Boolean IsInvalid => (handle == IntPtr.Zero);

        /// <summary>
        /// Zeroing after freeResponse keeps a second release from freeing the native response
        /// again.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                NativeMethods.freeResponse(handle);
                handle = IntPtr.Zero;
            }
            return true;
        }
    }
}
