/*
 * Connects native C++ structures to managed services. It holds per-module startup and shutdown
 * state: a domain count, exit-callback tables, a reference-counted lock, and a failure message
 * that InitializeLanguageSupport wraps in ModuleLoadException. It reads raw native structs, such
 * as wide strings and counter wrappers, at fixed byte offsets. It forwards counter updates,
 * command setup and logging to managed singletons. Native memory reaches managed objects only
 * through GCHandle values kept in 4-byte slots. Load counts the domain first; OnDomainUnload or
 * CleanupAfterFailure later undo that count and run app-domain exit callbacks, and run
 * process-wide ones only when the count reaches zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// Set to 1 by the first OnDomainUnload call that gets past its check. Because that call uses
    /// Interlocked.Exchange on this field, any later unload notification in the same domain finds 1
    /// and skips the exit callbacks. ResetUninitialized puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitialized;

    /// <summary>
    /// Stage marker that ResetInitializedVtables returns to Progress.State.Uninitialized.
    /// FixedAddressValueType keeps every field of this kind at one address, so native code can hold
    /// a pointer to it.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State initializedVtables;

    /// <summary>
    /// Cleared by ResetIsDefaultDomain.
    /// </summary>
    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    /// <summary>
    /// Stage marker for native initialization, returned to Uninitialized by ResetInitializedNative.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State initializedNative;

    /// <summary>
    /// OnDomainUnload runs exit callbacks only while this is nonzero. ResetInitialized sets it to
    /// 0, which turns the unload handler into a no-op.
    /// </summary>
    [FixedAddressValueType]
    internal static int initialized;

    /// <summary>
    /// Stage marker for per-process setup, returned to Uninitialized by ResetInitializedPerProcess.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State initializedPerProcess;

    /// <summary>
    /// Stage marker for per-app-domain setup, returned to Uninitialized by
    /// ResetInitializedPerAppDomain.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State initializedPerAppDomain;

    /// <summary>
    /// Capacity, in entries, of the app-domain exit table. _initatexit_app_domain sets it to 32
    /// when it allocates the 128-byte table.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Encoded start of the app-domain exit table. It must be decoded with DecodePointer before
    /// use, and it equals the end pointer while the table is empty.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* __onexitbegin_app_domain;

    /// <summary>
    /// Encoded end of the used part of the app-domain exit table. _initatexit_app_domain starts it
    /// equal to the begin pointer.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* __onexitend_app_domain;

    /// <summary>
    /// Raw GCHandle value for the lock object, or null when no lock exists. GetLockHandle rebuilds
    /// the handle from it, and SetLock clears it before a new handle is allocated.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* lockHandle;

    /// <summary>
    /// Count of outstanding lock references. AcquireLockReference raises it, and
    /// ReleaseLockReference frees the lock handle when it drops back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;

    /// <summary>
    /// Reverses EncodePointer. The exit-table pointers are stored only in encoded form, so they
    /// must pass through here before being dereferenced.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", ExactSpelling = false, EntryPoint = "DecodePointer", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = false)]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    public static extern unsafe void* DecodePointer(void* Ptr);

    /// <summary>
    /// Gives the encoded form of a null pointer. An encoded slot can be compared against it without
    /// decoding the slot first.
    /// </summary>
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "_encoded_null", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = false)]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern unsafe void* _encoded_null();

    /// <summary>
    /// Encodes a pointer with a process-specific value. _initatexit_m and _initatexit_app_domain
    /// store table starts only in this form.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", ExactSpelling = false, EntryPoint = "EncodePointer", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = false)]
    [SecurityCritical]
    public static extern unsafe void* EncodePointer(void* Ptr);

    /// <summary>
    /// Declared Unmanaged with no DllImport, so the body is native code rather than an imported
    /// export. The same holds for the other externs here that carry no DllImport.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint _mainCRTStartup();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCP100.dll", ExactSpelling = false, EntryPoint = "?_Xlength_error@std@@YAXPBD@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ThrowLengthError(sbyte* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void SEC_TRACE_ERROR(ushort* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void SEC_TRACE_WARNING(ushort* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void SEC_TRACE(ushort* p0);

    [DllImport("MSVCP100.dll", ExactSpelling = false, EntryPoint = "?_Xout_of_range@std@@YAXPBD@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void ThrowOutOfRange(sbyte* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "__CxxUnregisterExceptionObject", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "__CxxQueryExceptionSize", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern int __CxxQueryExceptionSize();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "__CxxDetectRethrow", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "__CxxRegisterExceptionObject", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "__CxxExceptionFilter", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// Bound to the runtime's malloc entry rather than to a throwing allocator, so a failed
    /// allocation returns null. CreateCommandWrapper checks for that null before constructing.
    /// </summary>
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* @new(uint p0);

    /// <summary>
    /// Copy-constructs a native exception object from another one. The overload further down builds
    /// one from a pointer to a narrow-character message pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "??0exception@std@@QAE@ABV01@@Z", CallingConvention = CallingConvention.ThisCall, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.exception* ConstructException(std.exception* p0, std.exception* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "_CxxThrowException", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "free", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void FreeNative(void* p0);

    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "memmove", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "free", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern unsafe void delete(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "??1exception@std@@UAE@XZ", CallingConvention = CallingConvention.ThisCall, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern unsafe void DestroyException(std.exception* p0);

    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "??0exception@std@@QAE@ABQBD@Z", CallingConvention = CallingConvention.ThisCall, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe std.exception* ConstructException(std.exception* p0, sbyte** p1);

    /// <summary>
    /// Win32 conversion from UTF-16 to a multibyte code page. The output buffer and its length are
    /// supplied by the caller.
    /// </summary>
    [DllImport("KERNEL32.dll", ExactSpelling = false, EntryPoint = "WideCharToMultiByte", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int WideCharToMultiByte(uint p0, uint p1, ushort* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* AllocateNative(uint p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern unsafe void* memcpy(void* p0, void* p1, uint p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "_amsg_exit", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern void _amsg_exit(int p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    internal static extern void __security_init_cookie();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", ExactSpelling = false, EntryPoint = "Sleep", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void Sleep(uint p0);

    /// <summary>
    /// Runs the runtime's exit processing without ending the process. ExitCallback calls it only
    /// when this module was the one that started the native runtime.
    /// </summary>
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "_cexit", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void _cexit();

    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "__FrameUnwindFilter", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", ExactSpelling = false, EntryPoint = "?terminate@@YAXXZ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern void terminate();

    [DllImport("KERNEL32.dll", ExactSpelling = false, EntryPoint = "LocalFree", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* LocalFree(void* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _com_issue_error(int p0);

    /// <summary>
    /// Copies a managed string into a native wide string. It marshals the string to a temporary
    /// null-terminated UTF-16 buffer, scans for the terminator to find the length, and assigns that
    /// span. For "abc", end minus start is 6 bytes, which shifts right to a length of 3.
    /// </summary>
    internal unsafe static void ToWString(string i_sInput, std.wstring* i_sOutput)
    {
        ushort* end;
        ushort* start;
        IntPtr buffer;
        uint length;
        // The buffer comes from the COM task allocator and is freed only after AssignWString
        // returns. AssignWString must therefore copy the characters, not keep this pointer.
        buffer = Marshal.StringToCoTaskMemUni(i_sInput);
        start = (ushort*)buffer.ToPointer();
        end = start;
        // For an empty string the first unit is already the terminator, so the loop is skipped and
        // the length stays 0.
        if (*start != 0)
        {
            do
            {
                end++;
            }
            while (*end != 0);
        }
        // The byte distance is halved because each UTF-16 code unit takes two bytes.
        length = (uint)((((nint)end - (nint)start) >> 1));
        AssignWString(i_sOutput, start, length);
        Marshal.FreeCoTaskMem(buffer);
    }

    /// <summary>
    /// Clears the logger delegates only while loggerRegistered is nonzero, then resets the flag. A
    /// second call therefore does nothing.
    /// </summary>
    internal unsafe static void UnregisterLogger()
    {
        if (0 != loggerRegistered)
        {
            Bis.Core.BisLogger.Instance.ClearDelegates();
            loggerRegistered = 0;
        }
    }

    /// <summary>
    /// The body is empty, so the text is discarded and callers get no output from it.
    /// </summary>
    internal static void WriteTrace(string text)
    {
    }

    /// <summary>
    /// Puts self into the empty state before copying: capacity 7 at offset 20, length 0 at offset
    /// 16, and a terminator at offset 0. AssignWString then starts from valid state. Passing
    /// position 0 and a count of uint.MaxValue copies the whole of _Right.
    /// </summary>
    [SpecialName]
    internal unsafe static std.wstring* ConstructWString(std.wstring* self, std.wstring* _Right)
    {
        *(int*)((nint)self + 20) = 7;
        *(int*)((nint)self + 16) = 0;
        *(short*)self = 0;
        AssignWString(self, _Right, 0u, uint.MaxValue);
        return self;
    }

    /// <summary>
    /// Produces an empty wide string. A capacity of 7 means up to seven characters plus the
    /// terminator fit in the inline buffer at offset 0 without any heap block.
    /// </summary>
    internal unsafe static std.wstring* ConstructWString(std.wstring* self)
    {
        *(int*)((nint)self + 20) = 7;
        *(int*)((nint)self + 16) = 0;
        *(short*)self = 0;
        return self;
    }

    /// <summary>
    /// A capacity of 8 or more means offset 0 holds a pointer to a heap buffer, which is freed
    /// here. Smaller capacities keep the characters inline, so nothing is freed. The reset
    /// afterwards leaves capacity 7, so a repeated call skips the free.
    /// </summary>
    internal unsafe static void DestroyWString(std.wstring* self)
    {
        if (8u <= (uint)(*(int*)((nint)self + 20)))
        {
            delete(*(void**)self);
        }
        *(int*)((nint)self + 20) = 7;
        *(int*)((nint)self + 16) = 0;
        *(short*)self = 0;
    }

    /// <summary>
    /// Tells whether _Ptr points into the string's current characters, the range from data up to
    /// data plus length. With data at 0x1000 and length 5 the range ends before 0x100A, so 0x1008
    /// gives true and 0x100A gives false. A null pointer gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsInsideWString(std.wstring* self, ushort* _Ptr)
    {
        if (_Ptr != null)
        {
            ushort* data;
            ushort* first;
            // The capacity decides where the characters live: a heap pointer at offset 0 when it
            // is 8 or more, otherwise inline starting at self.
            uint capacity = (uint)(*(int*)((nint)self + 20));
            if (8u <= capacity)
            {
                first = *(ushort**)self;
            }
            else
            {
                first = (ushort*)self;
            }
            if ((nuint)_Ptr >= (nuint)first)
            {
                if (8u <= capacity)
                {
                    data = *(ushort**)self;
                }
                else
                {
                    data = (ushort*)self;
                }
                // The end bound is length times two bytes past data, so the terminator slot itself
                // counts as outside.
                if ((nuint)(*(int*)((nint)self + 16) * 2 + (nint)data) > (nuint)_Ptr)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Allocates an 8-byte native block and constructs a command wrapper in it, returning it
    /// through its interface pointer. A null allocation yields a null result with no construction.
    /// </summary>
    internal unsafe static CommonManaged.ICommandWrapper* CreateCommandWrapper(ushort* i_sName, ushort* i_sDisplayName, ushort* i_sDescription)
    {
        CommonManaged.CCommandWrapper* memory;
        CommonManaged.CCommandWrapper* wrapper;
        memory = (CommonManaged.CCommandWrapper*)@new(8u);
        bool constructed = false;
        try
        {
            if (memory != null)
            {
                wrapper = ConstructCommandWrapper(memory, i_sName, i_sDisplayName, i_sDescription);
            }
            else
            {
                wrapper = null;
            }
            // This is reached only after construction returns. If ConstructCommandWrapper throws,
            // the flag stays false, the finally block frees the block, and the exception still
            // propagates.
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(memory);
            }
        }
        return (CommonManaged.ICommandWrapper*)wrapper;
    }

    /// <summary>
    /// Forwards both pointers unchanged to UnprotectPassword and returns its result as the success
    /// flag.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool DecryptPassword(ushort** sEncryptedPassword, std.wstring* sPassword)
    {
        return UnprotectPassword(sEncryptedPassword, sPassword);
    }

    /// <summary>
    /// Reads a 16-byte native GUID: a 4-byte field at offset 0, 2-byte fields at 4 and 6, then
    /// single bytes 8 through 15. These are passed in the order the Guid constructor expects, and
    /// the multi-byte fields are read in the machine's byte order.
    /// </summary>
    internal unsafe static Guid ToManagedGuid(_GUID* i_input)
    {
        return new Guid((uint)(*(int*)i_input), *(ushort*)((nint)i_input + 4), *(ushort*)((nint)i_input + 6), *(byte*)((nint)i_input + 8), *(byte*)((nint)i_input + 9), *(byte*)((nint)i_input + 10), *(byte*)((nint)i_input + 11), *(byte*)((nint)i_input + 12), *(byte*)((nint)i_input + 13), *(byte*)((nint)i_input + 14), *(byte*)((nint)i_input + 15));
    }

    /// <summary>
    /// Returns false without converting the GUID when ConcentratorAssemblyExists reports false. The
    /// managed lookup is reached only after that check passes.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsConcentratorDaGuid(_GUID* iGUID)
    {
        Guid guid;
        if (ConcentratorAssemblyExists())
        {
            guid = ToManagedGuid(iGUID);
            return BisBase.Core.OPCDeclares.SoftingConcentrator.IsDaGuidWithConcentrator(guid);
        }
        return false;
    }

    /// <summary>
    /// Resolves assemblyName against the folder of the executing assembly, not the working
    /// directory. It only checks that the file exists and loads nothing.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AssemblyFileExists(string assemblyName)
    {
        return new FileInfo(Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, assemblyName)).Exists;
    }

    /// <summary>
    /// The wrapper keeps a GCHandle to its command value in the 4-byte slot at offset 4. The
    /// null-terminated wide string is copied into a managed string before it is stored as the
    /// Address.
    /// </summary>
    internal unsafe static void SetCommandAddress(CommonManaged.CCommandWrapper* self, ushort* i_sAddress)
    {
        string address;
        address = new string((char*)i_sAddress);
        GetCommandValue((CommandHandle*)((nint)self + 4)).Address = address;
    }

    /// <summary>
    /// Uses the same handle slot as SetCommandAddress but casts the value to Command. A value of
    /// any other CommandValue type makes the cast throw InvalidCastException.
    /// </summary>
    internal unsafe static void SetCommandOpcServerClass(CommonManaged.CCommandWrapper* self, ushort* i_sOPCServerClass)
    {
        string serverClass;
        serverClass = new string((char*)i_sOPCServerClass);
        ((Ixdalin.BIS.CommonRequirementsImpl.Command)GetCommandValue((CommandHandle*)((nint)self + 4))).OpcServerClass = serverClass;
    }

    /// <summary>
    /// Copies the four null-terminated wide strings into managed strings. The parameter is then
    /// added with the String type, whatever the text of the value.
    /// </summary>
    internal unsafe static void AddCommandParameter(CommonManaged.CCommandWrapper* self, ushort* i_sName, ushort* i_sDisplayName, ushort* i_sDescription, ushort* i_sValue)
    {
        string value;
        string description;
        string displayName;
        string name = new string((char*)i_sName);
        displayName = new string((char*)i_sDisplayName);
        description = new string((char*)i_sDescription);
        value = new string((char*)i_sValue);
        GetCommandValue((CommandHandle*)((nint)self + 4)).AddParameter(name, displayName, description, Ixdalin.BIS.CommonRequirementsInterfaces.CommandParameterType.String, value);
    }

    /// <summary>
    /// Replaces the value held by the handle. When the new object differs from the old one, the old
    /// object is disposed if it is non-null and IDisposable, and the new one is stored in the same
    /// GCHandle. Passing the object already held does nothing, so a value being kept is never
    /// disposed.
    /// </summary>
    internal unsafe static void ResetCommandHandle(msclr.auto_gcroot* self, Ixdalin.BIS.CommonRequirementsImpl.CommandValue _new_ptr)
    {
        if (GetCommandValue((CommandHandle*)self) != _new_ptr)
        {
            if (null != GetCommandValue((CommandHandle*)self))
            {
                IDisposable disposable = GetCommandValue((CommandHandle*)self) as IDisposable;
                if (null != disposable)
                {
                    disposable.Dispose();
                }
            }
            SetCommandValue((CommandHandle*)self, _new_ptr);
        }
    }

    /// <summary>
    /// Rebuilds the GCHandle from the int in the slot, frees it, and zeroes the slot. After this,
    /// GetCommandValue and SetCommandValue must not be called on the slot until it holds a handle
    /// again.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeCommandHandle(CommandHandle* self)
    {
        IntPtr pointer;
        GCHandle handle;
        pointer = new IntPtr(*(int*)self);
        handle = (GCHandle)pointer;
        handle.Free();
        *(int*)self = 0;
    }

    /// <summary>
    /// Reads the handle's target and casts it to CommandValue. A handle whose target is null
    /// returns null.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static Ixdalin.BIS.CommonRequirementsImpl.CommandValue GetCommandValue(CommandHandle* self)
    {
        IntPtr pointer;
        GCHandle handle;
        pointer = new IntPtr(*(int*)self);
        handle = (GCHandle)pointer;
        return (Ixdalin.BIS.CommonRequirementsImpl.CommandValue)handle.Target;
    }

    /// <summary>
    /// Whole-string assignment: source position 0 and a count of uint.MaxValue take every character
    /// of _Right.
    /// </summary>
    internal unsafe static std.wstring* AssignWString(std.wstring* self, std.wstring* _Right)
    {
        return AssignWString(self, _Right, 0u, uint.MaxValue);
    }

    /// <summary>
    /// Retargets the existing GCHandle instead of allocating a new one, so the handle value in the
    /// slot stays the same. It returns self so calls can be chained.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static CommandHandle* SetCommandValue(CommandHandle* self, Ixdalin.BIS.CommonRequirementsImpl.CommandValue value)
    {
        IntPtr pointer;
        GCHandle handle;
        pointer = new IntPtr(*(int*)self);
        handle = (GCHandle)pointer;
        handle.Target = value;
        return self;
    }

    /// <summary>
    /// Narrow-character counterpart of DestroyWString. The threshold is 16 and the reset capacity
    /// is 15, because sixteen one-byte units fit in the same inline space that holds eight wide
    /// units.
    /// </summary>
    internal unsafe static void DestroyString(std.@string* self)
    {
        if (16u <= (uint)(*(int*)((nint)self + 20)))
        {
            delete(*(void**)self);
        }
        *(int*)((nint)self + 20) = 15;
        *(int*)((nint)self + 16) = 0;
        *(sbyte*)self = 0;
    }

    /// <summary>
    /// Frees the block whose pointer sits at offset 0 of the node. The node itself is not freed
    /// here.
    /// </summary>
    internal unsafe static void DestroyMarshalContext(msclr.interop.details.context_node* self)
    {
        FreeNative(*(void**)self);
    }

    /// <summary>
    /// The extended counters struct begins with its instance-name wide string, as GetInstanceName
    /// shows, so destroying that string is all its teardown does.
    /// </summary>
    internal unsafe static void DestroyPerformanceCountersEx(BisPerformanceCountersWrapper.CBisPerformanceCountersEx* self)
    {
        DestroyWString((std.wstring*)self);
    }

    /// <summary>
    /// Copy construction only copy-constructs the leading wide string from other. It returns self.
    /// </summary>
    [SpecialName]
    internal unsafe static BisPerformanceCountersWrapper.CBisPerformanceCountersEx* CopyPerformanceCountersEx(BisPerformanceCountersWrapper.CBisPerformanceCountersEx* self, BisPerformanceCountersWrapper.CBisPerformanceCountersEx* other)
    {
        ConstructWString((std.wstring*)self, (std.wstring*)other);
        return self;
    }

    /// <summary>
    /// Any nonzero byte at offset 8 counts as having a counter.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool HasCounter(BisPerformanceCountersWrapper.CBisPerformanceCounter* self)
    {
        return *(byte*)((nint)self + 8) != 0;
    }

    /// <summary>
    /// Only the lowest bit of the byte at offset 8 counts, and only while the global setting is on.
    /// A byte of 1 with the setting on gives 1 &amp; 1, so the counter is enabled. A byte of 2
    /// gives 2 &amp; 1 = 0, so it is disabled even though HasCounter reports true. With the setting
    /// off every counter is disabled.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsCounterEnabled(BisPerformanceCountersWrapper.CBisPerformanceCounter* self)
    {
        return (*(byte*)((nint)self + 8) & (BisPerformanceCounters.Common.CommonSettings.PerformaceCountersEnabled ? 1 : 0)) != 0;
    }

    /// <summary>
    /// Returns a pointer to the name embedded at offset 12, not a copy. It stays valid only while
    /// self does.
    /// </summary>
    internal unsafe static std.wstring* GetCounterName(BisPerformanceCountersWrapper.CBisPerformanceCounter* self)
    {
        return (std.wstring*)((nint)self + 12);
    }

    /// <summary>
    /// Zero means false for BoolEquals and SetBool.
    /// </summary>
    internal unsafe static BisPerformanceCountersWrapper.CBool* InitBool(BisPerformanceCountersWrapper.CBool* self)
    {
        *(sbyte*)self = 0;
        return self;
    }

    /// <summary>
    /// Compares the raw byte against exactly 0 or 1, so a byte holding any other value matches
    /// neither true nor false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool BoolEquals(BisPerformanceCountersWrapper.CBool* self, [MarshalAs(UnmanagedType.U1)] bool i_iOther)
    {
        return (i_iOther ? 1 : 0) == *(byte*)self;
    }

    /// <summary>
    /// Writes the bool as a single byte, so BoolEquals sees 0 or 1 afterwards.
    /// </summary>
    internal unsafe static void SetBool(BisPerformanceCountersWrapper.CBool* self, [MarshalAs(UnmanagedType.U1)] bool i_bValue)
    {
        *(bool*)self = i_bValue;
    }

    /// <summary>
    /// A system counter wrapper has no teardown of its own beyond the base counter's.
    /// </summary>
    internal unsafe static void DestroyBisSystem(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        DestroyPerformanceCounter((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self);
    }

    /// <summary>
    /// Each counter method follows the same steps. It returns at once when the counter is disabled.
    /// Otherwise it looks up the managed counters by the int id at offset 4, and the as-cast gives
    /// null for another counter type, which then throws and is caught like any other failure. No
    /// exception leaves the method.
    /// </summary>
    internal unsafe static void SystemNewParaServerRequests(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.NewParaServerRequests();
            // Success clears this method's own flag byte at offset 40, so the next failure gets
            // logged again.
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 40), false);
        }
        catch (Exception ex)
        {
            error = ex;
            // A failure is logged only while the flag is clear, and logging sets it. Across fail,
            // fail, succeed, fail, only the first and fourth failures are logged.
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 40), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::NewParaServerRequests: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 40), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its log-once flag at offset 41.
    /// </summary>
    internal unsafe static void SystemAddParaServerClient(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.AddParaServerClient();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 41), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 41), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::AddParaServerClient: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 41), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its log-once flag at offset 42.
    /// </summary>
    internal unsafe static void SystemRemoveParaServerClient(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.RemoveParaServerClient();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 42), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 42), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::RemoveParaServerClient: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 42), true);
            }
        }
    }

    /// <summary>
    /// Passes i_Value to ParaServerDuration unchanged, with its log-once flag at offset 43.
    /// </summary>
    internal unsafe static void SystemSetParaServerDuration(BisPerformanceCountersWrapper.CBisSystem* self, int i_Value)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.ParaServerDuration = i_Value;
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 43), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 43), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::ParaServerDuration: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 43), true);
            }
        }
    }

    /// <summary>
    /// Passes i_Value to OpenedJobsQueueSize unchanged, with its flag at offset 44.
    /// </summary>
    internal unsafe static void SystemSetOpenedJobsQueueSize(BisPerformanceCountersWrapper.CBisSystem* self, int i_Value)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.OpenedJobsQueueSize = i_Value;
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 44), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 44), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::OpenedJobsQueueSize: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 44), true);
            }
        }
    }

    /// <summary>
    /// Its flag is at offset 52, not the next offset in source order. Flag offsets follow no order,
    /// so a new method needs a byte no other method uses, or the methods would suppress each
    /// other's log entries.
    /// </summary>
    internal unsafe static void SystemSetConnectedClients(BisPerformanceCountersWrapper.CBisSystem* self, int i_Value)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.ConnectedClients = i_Value;
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 52), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 52), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::ConnectedClients: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 52), true);
            }
        }
    }

    /// <summary>
    /// Setter for the message pool size, with its flag at offset 50.
    /// </summary>
    internal unsafe static void SystemSetMessagePoolSize(BisPerformanceCountersWrapper.CBisSystem* self, int i_Value)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.MessagePoolSize = i_Value;
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 50), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 50), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::MessagePoolSize: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 50), true);
            }
        }
    }

    /// <summary>
    /// Writes *i_Value only on success. When the counter is disabled or the read fails, the
    /// caller's value is left as it was, so the caller should preset it. The getter's flag at
    /// offset 51 is separate from the setter's at 50, so failures of each are logged independently.
    /// </summary>
    internal unsafe static void SystemGetMessagePoolSize(BisPerformanceCountersWrapper.CBisSystem* self, int* i_Value)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            *i_Value = (int)counters.MessagePoolSize;
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 51), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 51), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::MessagePoolSize: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 51), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 45.
    /// </summary>
    internal unsafe static void SystemNewOpcInput(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.NewOPCInput();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 45), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 45), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::NewOPCInput: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 45), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 46.
    /// </summary>
    internal unsafe static void SystemNewBisCommand(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.NewBISCommand();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 46), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 46), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::NewBISCommand: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 46), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 47.
    /// </summary>
    internal unsafe static void SystemAddConnectionsError(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.AddConnectionsError();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 47), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 47), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::AddConnectionsError: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 47), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 48.
    /// </summary>
    internal unsafe static void SystemRemoveConnectionsError(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.RemoveConnectionsError();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 48), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 48), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::RemoveConnectionsError: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 48), true);
            }
        }
    }

    /// <summary>
    /// Passes i_Value to OfflineEventsQueueSize unchanged, with its flag at offset 49.
    /// </summary>
    internal unsafe static void SystemSetOfflineEventsQueueSize(BisPerformanceCountersWrapper.CBisSystem* self, int i_Value)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.OfflineEventsQueueSize = i_Value;
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 49), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 49), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::OfflineEventsQueueSize: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 49), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 53.
    /// </summary>
    internal unsafe static void SystemIncrementSmInputQueueSize(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.IncrementSmInputQueueSize();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 53), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 53), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::IncrementSmInputQueueSize: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 53), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 54.
    /// </summary>
    internal unsafe static void SystemDecrementSmInputQueueSize(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.DecrementSmInputQueueSize();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 54), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 54), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::DecrementSmInputQueueSize: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 54), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 55.
    /// </summary>
    internal unsafe static void SystemClearSmInputQueueSize(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.ClearSmInputQueueSize();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 55), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 55), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::ClearSmInputQueueSize: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 55), true);
            }
        }
    }

    /// <summary>
    /// Its flag is at offset 57, one above the clear method that follows, which uses 56.
    /// </summary>
    internal unsafe static void SystemSetSmOutputQueueSize(BisPerformanceCountersWrapper.CBisSystem* self, int i_Value)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.SmOutputQueueSize = i_Value;
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 57), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 57), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::SmOutputQueueSize: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 57), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 56.
    /// </summary>
    internal unsafe static void SystemClearSmOutputQueueSize(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.ClearSmOutputQueueSize();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 56), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 56), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::ClearSmOutputQueueSize: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 56), true);
            }
        }
    }

    /// <summary>
    /// Passes i_Value to SmJobDuration unchanged, with its flag at offset 58.
    /// </summary>
    internal unsafe static void SystemSetSmJobDuration(BisPerformanceCountersWrapper.CBisSystem* self, int i_Value)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.SmJobDuration = i_Value;
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 58), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 58), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::SmJobDuration: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 58), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 59.
    /// </summary>
    internal unsafe static void SystemNewSmInput(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.NewSmInput();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 59), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 59), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::NewSmInput: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 59), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 60.
    /// </summary>
    internal unsafe static void SystemNewSmOutput(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.NewSmOutput();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 60), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 60), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::NewSmOutput: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 60), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 61.
    /// </summary>
    internal unsafe static void SystemIncrementSmTimer(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.IncrementSmTimer();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 61), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 61), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::IncrementSmTimer: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 61), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 62. Together the system methods here use offsets 40
    /// through 62, each held by exactly one method.
    /// </summary>
    internal unsafe static void SystemDecrementSmTimer(BisPerformanceCountersWrapper.CBisSystem* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersSystem counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersSystem;
            counters.DecrementSmTimer();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 62), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 62), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisSystem::DecrementSmTimer: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 62), true);
            }
        }
    }

    /// <summary>
    /// A connections counter wrapper has no teardown of its own beyond the base counter's.
    /// </summary>
    internal unsafe static void DestroyBisConnections(BisPerformanceCountersWrapper.CBisConnections* self)
    {
        DestroyPerformanceCounter((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self);
    }

    /// <summary>
    /// Same pattern as the system methods, but on the connections wrapper. Its flags at offsets 40
    /// to 42 lie in that struct, so they do not clash with the system wrapper's bytes at the same
    /// offsets.
    /// </summary>
    internal unsafe static void ConnectionsNewOpcInput(BisPerformanceCountersWrapper.CBisConnections* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersConnections counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersConnections;
            counters.NewOPCInput();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 40), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 40), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisConnections::NewOPCInput: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 40), true);
            }
        }
    }

    /// <summary>
    /// Same pattern, with its flag at offset 41 of the connections wrapper.
    /// </summary>
    internal unsafe static void ConnectionsNewBisCommand(BisPerformanceCountersWrapper.CBisConnections* self)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersConnections counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersConnections;
            counters.NewBISCommand();
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 41), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 41), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisConnections::NewBISCommand: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 41), true);
            }
        }
    }

    /// <summary>
    /// Passes i_Value to JobsQueueSize unchanged, with its flag at offset 42 of the connections
    /// wrapper.
    /// </summary>
    internal unsafe static void ConnectionsSetJobsQueueSize(BisPerformanceCountersWrapper.CBisConnections* self, int i_Value)
    {
        Exception error;
        BisPerformanceCounters.Server.BisCountersConnections counters;
        error = null;
        if (!IsCounterEnabled((BisPerformanceCountersWrapper.CBisPerformanceCounter*)self))
        {
            return;
        }
        try
        {
            counters = BisPerformanceCounters.Common.PerformanceCountersContainer.GetInstance(*(int*)((nint)self + 4)) as BisPerformanceCounters.Server.BisCountersConnections;
            counters.JobsQueueSize = i_Value;
            SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 42), false);
        }
        catch (Exception ex)
        {
            error = ex;
            if (BoolEquals((BisPerformanceCountersWrapper.CBool*)((nint)self + 42), false))
            {
                object[] args;
                args = new object[0];
                Bis.Core.BisLogger.Instance.WriteError("CBisConnections::JobsQueueSize: Exception:" + error.ToString(), args);
                SetBool((BisPerformanceCountersWrapper.CBool*)((nint)self + 42), true);
            }
        }
    }

    /// <summary>
    /// The instance name is the first member, so this returns self reinterpreted rather than a
    /// copy.
    /// </summary>
    internal unsafe static std.wstring* GetInstanceName(BisPerformanceCountersWrapper.CBisPerformanceCountersEx* self)
    {
        return (std.wstring*)self;
    }

    /// <summary>
    /// Decides whether managed initialization may proceed, based on the recorded loader reasons. A
    /// dllmain reason of uint.MaxValue means no such call is in progress, which gives true.
    /// Otherwise any recorded vcclrit reason gives true. Failing both, the result is true only for
    /// reasons other than 0 and 1: a reason of 2 gives true, and a reason of 1 gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeToInitialize()
    {
        int inDllMain;
        if (__native_dllmain_reason != uint.MaxValue)
        {
            inDllMain = 1;
        }
        else
        {
            inDllMain = 0;
        }
        if (0 == inDllMain)
        {
            return true;
        }
        int inVcclrit;
        if (__native_vcclrit_reason == uint.MaxValue)
        {
            inVcclrit = 0;
        }
        else
        {
            inVcclrit = 1;
        }
        if (1 == inVcclrit)
        {
            return true;
        }
        int otherReason;
        if (1u != __native_dllmain_reason && 0u != __native_dllmain_reason)
        {
            otherReason = 1;
        }
        else
        {
            otherReason = 0;
        }
        return 0 != otherReason;
    }

    /// <summary>
    /// Always throws. The exception carries both the exception that stopped loading and the one
    /// raised while cleaning up after it.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    /// <summary>
    /// Always throws ModuleLoadException with the given message.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    /// <summary>
    /// Always throws, keeping innerException as the cause.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds the handler to the module uninitializer's list. RegisterUnloadEvents uses this to hook
    /// OnDomainUnload.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Same 16-byte layout and field order as ToManagedGuid.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static Guid ConvertGuid(_GUID* guid)
    {
        return new Guid((uint)(*(int*)guid), *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
    }

    /// <summary>
    /// Ignores cookie and always returns 0. The KeepAlive call does not affect the result.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static int NoOpCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True when a per-process part exists that has not run yet. It is also true when native
    /// initializers exist, have not run, and the startup state is still uninitialized. If the
    /// native startup state has already moved on, the second clause is false even with initializers
    /// present.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [SecuritySafeCritical]
    internal static bool NeedsNativeInitialization()
    {
        return (HasPerProcessPart() && !perProcessInitialized) || (HasNativeInitializers() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetInitializedFlag()
    {
        return initializedFlag;
    }

    /// <summary>
    /// With initialized at 0, OnDomainUnload skips the exit callbacks.
    /// </summary>
    internal static void ResetInitialized()
    {
        initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        // Re-arms the one-time guard in OnDomainUnload.
        uninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetInitializedPerProcess()
    {
        initializedPerProcess = Progress.State.Uninitialized;
    }

    internal static void ResetInitializedNative()
    {
        initializedNative = Progress.State.Uninitialized;
    }

    internal static void ResetInitializedPerAppDomain()
    {
        initializedPerAppDomain = Progress.State.Uninitialized;
    }

    internal static void ResetInitializedVtables()
    {
        initializedVtables = Progress.State.Uninitialized;
    }

    /// <summary>
    /// Sets the failure message before InitializePerProcess runs. If that call throws and the
    /// failure reaches InitializeLanguageSupport's catch, this is the text that catch reads for its
    /// ModuleLoadException.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* self)
    {
        SetStringHandle((StringHandle*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializePerProcess();
    }

    /// <summary>
    /// Same message-first pattern. Only after the message is set is OnDomainUnload registered, so a
    /// failure here is reported with this text.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void RegisterUnloadEvents(LanguageSupport* self)
    {
        SetStringHandle((StringHandle*)self, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(OnDomainUnload);
    }

    /// <summary>
    /// Runs the app-domain exit callbacks. Both OnDomainUnload and CleanupAfterFailure call this
    /// before any process-wide callbacks.
    /// </summary>
    [SecurityCritical]
    internal static void RunAppExitCallbacks()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callbacks and marks per-process setup as undone. The native runtime is shut
    /// down and its startup state reset only when this module started it. nativeInitialized is
    /// cleared in both cases.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int ExitCallback(void* cookie)
    {
        _exit_callback();
        perProcessInitialized = false;
        if (nativeInitializedByModule)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            nativeInitializedByModule = false;
        }
        nativeInitialized = false;
        return 0;
    }

    [PrePrepareMethod]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnDomainUnload(object source, EventArgs arguments)
    {
        // Proceeds only when initialization happened, and only for the first caller.
        // Interlocked.Exchange returns the old value, so a repeated or concurrent unload
        // notification sees 1 and skips everything.
        if (initialized != 0 && Interlocked.Exchange(ref uninitialized, 1) == 0)
        {
            // The domain count is shared across domains. With two loaded domains the count is 2:
            // the first unload drops it to 1 and runs only app-domain callbacks, and the second
            // drops it to 0 and also runs the process callbacks.
            bool lastReference = Interlocked.Decrement(ref initializedDomainCount) == 0;
            RunAppExitCallbacks();
            if (lastReference)
            {
                RunProcessExitCallbacks();
            }
        }
    }

    /// <summary>
    /// Undoes the domain count taken by InitializeLanguageSupport and runs the same exit callbacks
    /// an unload would.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void CleanupAfterFailure(LanguageSupport* self, Exception innerException)
    {
        try
        {
            bool lastReference = Interlocked.Decrement(ref initializedDomainCount) == 0;
            RunAppExitCallbacks();
            if (lastReference)
            {
                RunProcessExitCallbacks();
            }
        }
        catch (Exception nestedException)
        {
            // Any failure during cleanup is rethrown wrapped together with the original failure,
            // so neither is lost.
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            // Exceptions that do not derive from Exception have no object to pass, so null stands
            // in as the nested exception.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the message handle that InitializeLanguageSupport and the stage methods fill.
    /// DestroyLanguageSupport frees it, and the two must pair one to one.
    /// </summary>
    [SecurityCritical]
    internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* self)
    {
        AllocateStringHandle((StringHandle*)self);
        return self;
    }

    /// <summary>
    /// Frees the message handle exactly once and zeroes its slot.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void DestroyLanguageSupport(LanguageSupport* self)
    {
        FreeStringHandle((StringHandle*)self);
    }

    /// <summary>
    /// Loads the module for the current domain. It counts the domain, then runs the app-domain
    /// setup. On any failure it undoes the count when it was taken and throws ModuleLoadException
    /// with the message the failing stage set last.
    /// </summary>
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal unsafe static void InitializeLanguageSupport(LanguageSupport* self)
    {
        bool incremented = false;
        // Prepares the constrained region so the increment below runs without interruption from
        // runtime-injected failures.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetStringHandle((StringHandle*)self, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // The increment sits in the finally block of an empty try, so a thread abort
                // cannot land between the increment and setting incremented. The catch blocks then
                // know exactly whether the count was taken.
                Interlocked.Increment(ref initializedDomainCount);
                incremented = true;
            }
            InitializeAppDomain(self);
        }
        catch (Exception error)
        {
            // Cleanup runs only when the increment happened. Without this check a failure before
            // the increment would drive the domain count below its true value.
            if (incremented)
            {
                CleanupAfterFailure(self, error);
            }
            // The message is read at the time of failure, so it names the stage that failed rather
            // than this method's generic text.
            ThrowModuleLoadException(GetStringHandle((StringHandle*)self), error);
        }
        catch
        {
            // Handles exceptions that do not derive from Exception in the same way, with no inner
            // exception to attach.
            if (incremented)
            {
                CleanupAfterFailure(self, null);
            }
            ThrowModuleLoadException(GetStringHandle((StringHandle*)self), null);
        }
    }

    /// <summary>
    /// Allocates a GCHandle with a null target and stores it as a 32-bit int. This is the width
    /// every reader expects when it rebuilds the handle with new IntPtr(*(int*)self).
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static StringHandle* AllocateStringHandle(StringHandle* self)
    {
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(int*)self = pointer.ToInt32();
        return self;
    }

    /// <summary>
    /// Rebuilds the handle, frees it, and zeroes the slot so the freed value does not remain there.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeStringHandle(StringHandle* self)
    {
        IntPtr pointer;
        GCHandle handle;
        pointer = new IntPtr(*(int*)self);
        handle = (GCHandle)pointer;
        handle.Free();
        *(int*)self = 0;
    }

    /// <summary>
    /// Retargets the existing handle to the new message without allocating, and returns self for
    /// chaining.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static StringHandle* SetStringHandle(StringHandle* self, string value)
    {
        IntPtr pointer;
        GCHandle handle;
        pointer = new IntPtr(*(int*)self);
        handle = (GCHandle)pointer;
        handle.Target = value;
        return self;
    }

    /// <summary>
    /// Returns the current message. It is null if nothing was set after AllocateStringHandle.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static string GetStringHandle(StringHandle* self)
    {
        IntPtr pointer;
        GCHandle handle;
        pointer = new IntPtr(*(int*)self);
        handle = (GCHandle)pointer;
        return (string)handle.Target;
    }

    /// <summary>
    /// Returns the lock's GCHandle boxed as a ValueType, or null when lockHandle is empty. Callers
    /// must cope with the null.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ValueType GetLockHandle()
    {
        if (lockHandle != null)
        {
            IntPtr pointer = new IntPtr(lockHandle);
            return (ValueType)GCHandle.FromIntPtr(pointer);
        }
        return null;
    }

    /// <summary>
    /// Clears lockHandle first, so AllocateLockHandle starts from an empty slot for the new lock
    /// object.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void SetLock(object value)
    {
        lockHandle = null;
        AllocateLockHandle(value);
    }

    /// <summary>
    /// Depends entirely on GetLockObject returning null when no lock exists.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockCreated()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// The first reference creates the lock and resets the count to 0 before incrementing, which
    /// leaves it at 1. Later calls only add one, so two calls leave the count at 2.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AcquireLockReference()
    {
        if (!IsLockCreated())
        {
            SetLock(new object());
            lockCount = 0;
        }
        lockCount++;
    }

    /// <summary>
    /// Each call undoes one AcquireLockReference. After two acquires, the second release brings the
    /// count to 0 and frees the handle, and the next acquire creates a fresh lock.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLockReference()
    {
        lockCount--;
        if (lockCount == 0)
        {
            FreeLockHandle();
        }
    }

    /// <summary>
    /// Takes a reference and reports whether a lock object exists afterwards. Every true result
    /// must be matched by a ReleaseLock call.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureLock()
    {
        AcquireLockReference();
        return IsLockCreated();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        ReleaseLockReference();
    }

    /// <summary>
    /// Creates the exit table for this module. The 128 bytes hold 32 entries of 4 bytes each. Begin
    /// and end start out equal, which marks the table empty, and both are stored encoded. It
    /// returns 1 when the table is set up and 0 when no lock could be obtained.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_m()
    {
        int result;
        if (EnsureLock())
        {
            IntPtr table = Marshal.AllocHGlobal(128);
            __onexitbegin_m = EncodePointer(table.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size_m = 32u;
            result = 1;
        }
        else
        {
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// Sets up the app-domain exit table the same way, filling the three app-domain fields: 32
    /// entries, begin equal to end, and the start pointer stored encoded.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_app_domain()
    {
        int result;
        if (EnsureLock())
        {
            IntPtr table = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = EncodePointer(table.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        result = 1;
        return result;
    }

    /// <summary>
    /// Identifies this module through the type ThisModule. ResolveMethod uses it to look up tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the pointer's numeric value as a metadata token and resolves it in this module. It
    /// returns the entry point of the resolved method as a callable pointer, so methodToken must
    /// hold a method token from this module.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
    {
        IntPtr functionPointer;
        RuntimeMethodHandle method;
        ModuleHandle module = GetModuleHandle();
        method = module.ResolveMethodHandle((int)(void*)methodToken);
        functionPointer = method.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
