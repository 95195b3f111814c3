/*
 * Wraps a native service that processes a Request into a Response. process passes the request's
 * raw handle to the native call and registers the Response with Manager. It gives the Response the
 * same Manager so its ResultsAt can register results, and it throws ValriFenException when the
 * response's exception handler holds an error.
 */
using System;
using System.Runtime.InteropServices;
using static obbeto.NativeMethods;

namespace obbeto
{
    public class Service : SafeHandle, IManagerAware
    {
        public Service() : base(IntPtr.Zero, true)
        {
            handle = NativeMethods.newService();
        }

        /// <summary>
        /// The request goes over as a raw handle with no added reference. The Response is
        /// registered before the error check, so a failed response is still in the manager's
        /// collection when the exception propagates.
        /// </summary>
        public Response process(Request req)
        {
            Response response = new Response(NativeMethods.ClassCall(handle, (int)ClassId.SERVICE, (int)ServiceMethod.PROCESS, req.DangerousGetHandle()));
            
            Manager._createdSafeHandles.Add(response); // maps object to be destroyed
            
            // ResultsAt on the response dereferences Manager, so this assignment must happen
            // before the response is used.
            response.Manager = Manager;

            var excptrFromResponse = NativeMethods.ClassCall(response.DangerousGetHandle(), (int)ClassId.RESPONSE, (int)ResponseMethod.GET_EXCEPTION);
            try 
            {
                if (NativeMethods.ClassCall(excptrFromResponse, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.EMPTY).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromResponse, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_MESSAGE);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromResponse, (int)ClassId.EXCEPTION_HANDLER, (int)ExceptionHandlerMethod.GET_KEY);
                    var messageEx = Marshal.PtrToStringAnsi(messageExPtr);
                    var typeEx    = Marshal.PtrToStringAnsi(typeExPtr);
                    
                    throw new ValriFenException(messageEx, typeEx);
                }
            }
            finally 
            {
                NativeMethods.freeExceptionHandler(excptrFromResponse);    
            }
            
            return response;
        }

        public ValriFenResourceManager_UsingClauseRequired Manager { get; set; }

        public override Boolean IsInvalid => (handle == IntPtr.Zero);

        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                NativeMethods.freeService(handle);
                handle = IntPtr.Zero;
            }
            return true;
        }
    }
}
