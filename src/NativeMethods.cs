/*
 * Binds the functions exported by the native library and wraps its single generic dispatch entry
 * point. A caller passes a native handle, a ClassId and a method id from that class's own enum to
 * ClassCall. Handles are released with the free function of their type. The ClassCall overloads
 * turn managed values into pointer arguments: strings become unmanaged ANSI copies that are freed
 * after the call, numbers are passed as the address of a local, and byte arrays are pinned and
 * sent with a pointer to their length. Every overload ends in one of ClassCall0 to ClassCall6,
 * picked by how many pointers it passes.
 */
using System;
using System.Runtime.InteropServices;

namespace obbeto
{
    /// <summary>
    /// Holds no state: every member is a constant, an enum, an extern declaration or a static
    /// wrapper.
    /// </summary>
    public static class NativeMethods
    {
        // Name of the shared library
        private const string DllPath = "valrifen-native-vault.dll";

        /* ============================
         *  Class IDs
         * ============================ */
        /// <summary>
        /// These values are sent as the classId argument of ClassCall and must match the native
        /// side exactly; renumbering breaks every dispatch.
        /// </summary>
        public enum ClassId
        {
            CERT_STORE = 1,
            CERT = 2,
            EXCEPTION_HANDLER = 3,
            REQUEST = 4,
            SERVICE = 5,
            RESPONSE = 6,
            RESULT = 7,
            STORE_RESPONSE = 8,
            REQUEST_FILE = 9,
        }

        /* ============================
         *  CertStore methods
         * ============================ */
        /// <summary>
        /// Method ids are scoped per class: the same number means a different operation under
        /// another class id, so always pair a method enum with its own ClassId.
        /// </summary>
        public enum CertStoreMethod
        {
            /// <summary>
            /// Values here are sent with ClassId.CERT_STORE.
            /// </summary>
            GET_CERTIFICATES = 1,
            GET_CERTIFICATE_BY_FINGERPRINT = 2,
            GET_CERTIFICATES_FROM_FILE_PATH = 3,
        }

        /* ============================
         *  Cert methods
         * ============================ */
        public enum CertMethod
        {
            NAME = 1,
            CPF = 2,
            CNPJ = 3,
            ISSUERNAME = 4,
            VALIDITY_NOTAFTER = 5,
            VALIDITY_NOTBEFORE = 6,
            SERIAL_NUMBER = 7,
            GET_FINGERPRINT = 8,
            GET_VALUE_AS_BOOLEAN = 9,
            GET_BYTES = 10,
            /// <summary>
            /// GET_EXCEPTION has a different number in each enum that has it: 11 here, 12 for
            /// Request, 3 for Response and StoreResponse, 5 for Result and 7 for RequestFile. One
            /// value therefore cannot be reused across classes.
            /// </summary>
            GET_EXCEPTION = 11,
        }

        /* ============================
         *  ExceptionHandler methods
         * ============================ */
        public enum ExceptionHandlerMethod
        {
            GET_MESSAGE = 1,
            GET_KEY = 2,
            EMPTY = 3,
        }

        /* ============================
         *  Request methods
         * ============================ */
        public enum RequestMethod
        {
            SET_CERTIFICATE = 1,
            CONFIGURATION_ADD = 2,
            ADD_FILE_FROM_PATH = 3,
            ADD_FILE = 4,
            ADD_FILE_BASE64 = 5,
            /// <summary>
            /// The CONFIGURATION_* operations also appear in RequestFileMethod, numbered five
            /// lower: SET_IMAGE is 6 here and 1 there. A value from this enum must therefore not be
            /// sent with ClassId.REQUEST_FILE.
            /// </summary>
            CONFIGURATION_SET_IMAGE = 6,
            CONFIGURATION_SET_IMAGE_FROM_PATH = 7,
            CONFIGURATION_SET_IMAGE_BASE64 = 8,
            CONFIGURATION_ADD_POSITION = 9,
            CONFIGURATION_ADD_ADVANCED_POSITION = 10,
            CONFIGURATION_USE_PLACEHOLDER = 11,
            GET_EXCEPTION = 12,
        }

        /* ============================
         *  Service methods
         * ============================ */
        public enum ServiceMethod
        {
            PROCESS = 1,
        }

        /* ============================
         *  Response methods
         * ============================ */
        public enum ResponseMethod
        {
            RESULTS_SIZE = 1,
            RESULTS_AT = 2,
            GET_EXCEPTION = 3,
        }

        /* ============================
         *  Result methods
         * ============================ */
        public enum ResultMethod
        {
            SAVE_TO_FILE = 1,
            ENCODE_TO_BASE64 = 2,
            DATA_POINTER = 3,
            DATA_LENGTH = 4,
            GET_EXCEPTION = 5,
        }

        /* ============================
         *  StoreResponse methods
         * ============================ */
        public enum StoreResponseMethod
        {
            /// <summary>
            /// Uses the same 1 to 3 layout as ResponseMethod: a size, an indexed access and an
            /// exception getter.
            /// </summary>
            CERTIFICATES_SIZE = 1,
            CERTIFICATES_AT = 2,
            GET_EXCEPTION = 3,
        }

        /* ============================
         *  RequestFile methods
         * ============================ */
        public enum RequestFileMethod
        {
            CONFIGURATION_SET_IMAGE = 1,
            CONFIGURATION_SET_IMAGE_FROM_PATH = 2,
            CONFIGURATION_SET_IMAGE_BASE64 = 3,
            CONFIGURATION_ADD_POSITION = 4,
            CONFIGURATION_ADD_ADVANCED_POSITION = 5,
            CONFIGURATION_USE_PLACEHOLDER = 6,
            GET_EXCEPTION = 7,
        }

        /* ============================
         *  Low-level configs
         * ============================ */
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr newCertStore();

        /// <summary>
        /// Each free function takes a handle of one native type. Only CertStore, Request and
        /// Service have a matching constructor declared here.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void freeCertStore(IntPtr ptr);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void freeStoreResponse(IntPtr ptr);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void freeCertificate(IntPtr ptr);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void freeResult(IntPtr ptr);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void freeResponse(IntPtr ptr);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void freeRequestFile(IntPtr ptr);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr newRequest();

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void freeRequest(IntPtr ptr);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr newService();

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void freeService(IntPtr ptr);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void freeExceptionHandler(IntPtr ptr);

        /* ============================
         *  Get any method returning a data (pointer), 0 parameters
         * ============================ */
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr ClassCall0(IntPtr ptr, int classId, int method);

        /* ============================
         *  Get any method returning a data (pointer), 1 parameter
         * ============================ */
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr ClassCall1(IntPtr ptr, int classId, int method, IntPtr param1);

        /* ============================
         *  Get any method returning a data (pointer), 2 parameters
         * ============================ */
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr ClassCall2(IntPtr ptr, int classId, int method, IntPtr param1, IntPtr param2);

        /* ============================
         *  Get any method returning a data (pointer), 3 parameters
         * ============================ */
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr ClassCall3(IntPtr ptr, int classId, int method, IntPtr param1, IntPtr param2, IntPtr param3);

        /* ============================
         *  Get any method returning a data (pointer), 4 parameters
         * ============================ */
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr ClassCall4(IntPtr ptr, int classId, int method, IntPtr param1, IntPtr param2, IntPtr param3, IntPtr param4);

        /* ============================
         *  Get any method returning a data (pointer), 5 parameters
         * ============================ */
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr ClassCall5(IntPtr ptr, int classId, int method, IntPtr param1, IntPtr param2, IntPtr param3,
        IntPtr param4, IntPtr param5);

        /* ============================
         *  Get any method returning a data (pointer), 6 parameters
         * ============================ */
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr ClassCall6(IntPtr ptr, int classId, int method, IntPtr param1, IntPtr param2, IntPtr param3, IntPtr param4, IntPtr param5, IntPtr param6);

        /* ============================
         *  Get any method returning a data (pointer), 0 parameters
         * ============================ */
        public static IntPtr ClassCall(IntPtr ptr, int classId, int method)
        {
            // Zero-argument entry point; the native IntPtr result is returned unchanged.
            return ClassCall0(ptr, classId, method);
        }

        /* ============================
         *  Overloads for C# ease-of-use
         * ============================ */

        public static IntPtr ClassCall(IntPtr ptr, int classId, int method, IntPtr param1)
        {
            // These IntPtr overloads only forward to the export with the same number of arguments,
            // so overload resolution alone picks the right native entry.
            return ClassCall1(ptr, classId, method, param1);
        }

        public static IntPtr ClassCall(
            IntPtr ptr, int classId, int method,
            IntPtr param1, IntPtr param2)
        {
            return ClassCall2(ptr, classId, method, param1, param2);
        }

        public static IntPtr ClassCall(
            IntPtr ptr, int classId, int method,
            IntPtr param1, IntPtr param2, IntPtr param3)
        {
            return ClassCall3(ptr, classId, method, param1, param2, param3);
        }

        public static IntPtr ClassCall(
            IntPtr ptr, int classId, int method,
            IntPtr param1, IntPtr param2, IntPtr param3, IntPtr param4)
        {
            return ClassCall4(ptr, classId, method, param1, param2, param3, param4);
        }

        public static IntPtr ClassCall(
            IntPtr ptr, int classId, int method,
            IntPtr param1, IntPtr param2, IntPtr param3, IntPtr param4, IntPtr param5)
        {
            return ClassCall5(ptr, classId, method, param1, param2, param3, param4, param5);
        }

        public static IntPtr ClassCall(
            IntPtr ptr, int classId, int method,
            IntPtr param1, IntPtr param2, IntPtr param3, IntPtr param4, IntPtr param5, IntPtr param6)
        {
            return ClassCall6(ptr, classId, method, param1, param2, param3, param4, param5, param6);
        }

        /// <summary>
        /// Sends a byte buffer as two arguments: a pointer to the data and a pointer to an int that
        /// holds its length.
        /// </summary>
        public static unsafe IntPtr ClassCall(IntPtr ptr, int classId, int method, byte[] data)
        {
            // A null array goes out as a null data pointer with length 0, through the two-IntPtr
            // overload to ClassCall2.
            if (data == null)
            {
                int zero = 0;
                // zero stays in scope until the native call returns, so the address taken from it
                // is valid for the whole call.
                return ClassCall(ptr, classId, method, IntPtr.Zero, (IntPtr)(&zero));
            }

            // Pinning stops the garbage collector from moving the array while native code reads
            // it. The pointer is valid only until the fixed block ends, so native code must finish
            // with the bytes during the call. For an empty array C# yields a null pointer here, so
            // it reaches native code the same way as null: IntPtr.Zero with length 0.
            fixed (byte* pData = data)
            {
                int length = data.Length;
                IntPtr ptrData = (IntPtr)pData;
                // For example, a 3-byte array sends its data pointer and a pointer to a local int
                // holding 3.
                IntPtr ptrLen = (IntPtr)(&length);
                return ClassCall(ptr, classId, method, ptrData, ptrLen);
            }
        }

        /**
         * Single string parameter.
         */
        public static IntPtr ClassCall(IntPtr ptr, int classId, int method, string param0)
        {
            // Makes a null-terminated ANSI copy in unmanaged memory; characters that have no ANSI
            // mapping may be altered in the copy.
            IntPtr p0str = Marshal.StringToHGlobalAnsi(param0);
            try
            {
                // p0str is an IntPtr, so this resolves to the one-IntPtr overload rather than back
                // to this method.
                return ClassCall(ptr, classId, method, p0str);
            }
            finally
            {
                // Freed in finally so the copy is released even if the native call throws. After
                // return the pointer is dangling, so native code must not keep it.
                Marshal.FreeHGlobal(p0str);
            }
        }

        /**
         * Both parameters strings.
         */
        public static IntPtr ClassCall(IntPtr ptr, int classId, int method, string param0, string param1)
        {
            IntPtr p0str = Marshal.StringToHGlobalAnsi(param0);
            IntPtr p1str = Marshal.StringToHGlobalAnsi(param1);
            try
            {
                // Both copies go out in parameter order through the two-IntPtr overload to
                // ClassCall2.
                return ClassCall(ptr, classId, method, p0str, p1str);
            }
            finally
            {
                Marshal.FreeHGlobal(p0str);
                Marshal.FreeHGlobal(p1str);
            }
        }

        public static unsafe IntPtr ClassCall(IntPtr ptr, int classId, int method, int param0)
        {
            // param0 is a by-value copy in this method's frame, so its address stays valid through
            // the native call and needs no pinning.
            int* ptrToParam0 = &param0;
            return ClassCall(ptr, classId, method, (IntPtr)ptrToParam0);
        }


        public static unsafe IntPtr ClassCall(
            IntPtr ptr, int classId, int method,
            double param0, double param1, string param2)
        {
            // Doubles go by address in declaration order. For example, (10.0, 20.0, "x") becomes
            // ClassCall3 with pointers to 10.0 and 20.0 and then an ANSI copy of "x".
            double* ptrToParam0 = &param0;
            double* ptrToParam1 = &param1;
            IntPtr ptrToParam2 = Marshal.StringToHGlobalAnsi(param2);
            try
            {
                return ClassCall(ptr, classId, method, (IntPtr)ptrToParam0, (IntPtr)ptrToParam1, ptrToParam2);
            }
            finally
            {
                // Only the string needs freeing; the double locals go away with the stack frame.
                Marshal.FreeHGlobal(ptrToParam2);
            }
        }

        public static unsafe IntPtr ClassCall(
            IntPtr ptr, int classId, int method,
            double param0, double param1, double param2, double param3, double param4, string param5)
        {
            // Five doubles and a trailing string map to ClassCall6, with the string pointer last.
            double* ptrToParam0 = &param0;
            double* ptrToParam1 = &param1;
            double* ptrToParam2 = &param2;
            double* ptrToParam3 = &param3;
            double* ptrToParam4 = &param4;
            IntPtr ptrToParam5 = Marshal.StringToHGlobalAnsi(param5);
            try
            {
                return ClassCall(ptr, classId, method, (IntPtr)ptrToParam0, (IntPtr)ptrToParam1, (IntPtr)ptrToParam2, (IntPtr)ptrToParam3, (IntPtr)ptrToParam4, ptrToParam5);
            }
            finally
            {
                Marshal.FreeHGlobal(ptrToParam5);
            }
        }

        public static unsafe IntPtr ClassCall(
            IntPtr ptr, int classId, int method,
            string param0, double param1, double param2, double param3, double param4, double param5)
        {
            double* ptrToParam1 = &param1;
            double* ptrToParam2 = &param2;
            double* ptrToParam3 = &param3;
            double* ptrToParam4 = &param4;
            double* ptrToParam5 = &param5;
            // This is the same six-argument call as the overload above, but the string goes first.
            // The order native code receives differs between these two overloads, so the method id
            // must expect that order.
            IntPtr ptrToParam0 = Marshal.StringToHGlobalAnsi(param0);
            try
            {
                return ClassCall(ptr, classId, method, ptrToParam0, (IntPtr)ptrToParam1, (IntPtr)ptrToParam2, (IntPtr)ptrToParam3, (IntPtr)ptrToParam4, (IntPtr)ptrToParam5);
            }
            finally
            {
                // The stack-held doubles need no cleanup, so only the unmanaged string copy is
                // freed here.
                Marshal.FreeHGlobal(ptrToParam0);
            }
        }
    }
}
