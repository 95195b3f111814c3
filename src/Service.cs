using System;
using System.Runtime.InteropServices;

namespace obbeto
{
    /// <summary>
    /// Runs a Request through the native engine. Manager must be set before process, because each
    /// Response is registered with it.
    /// </summary>
    public class Service : SafeHandle, IManagerAware
    {
        public Service() : base(IntPtr.Zero, true)
        {
            handle = NativeMethods.newService();
        }

        public Response process(Request req)
        {
            // The request is passed by raw handle with no reference taken, so it must not be
            // disposed before this call returns.
            Response response = new Response(NativeMethods.ClassCall(handle, 5, 1, req.DangerousGetHandle()));
            
            // Registered before the status check, so a failed response is still released when the
            // exception propagates.
            Manager._createdSafeHandles.Add(response); // maps object to be destroyed
            
            // ResultsAt registers each Result through this manager.
            response.Manager = Manager;

            var excptrFromResponse = NativeMethods.ClassCall(response.DangerousGetHandle(), 6, 3);
            try 
            {
                if (NativeMethods.ClassCall(excptrFromResponse, 3, 3).ToInt32() == 0)
                {
                    var messageExPtr = NativeMethods.ClassCall(excptrFromResponse, 3, 1);
                    var typeExPtr    = NativeMethods.ClassCall(excptrFromResponse, 3, 2);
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
