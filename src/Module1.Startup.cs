/*
 * Starts and stops the module's managed side. The static constructor builds a LanguageSupport on
 * the stack, initializes through it, and destroys it in finally, so it is torn down even if
 * initialization throws. Per-process setup starts the process exit table only when native
 * initialization is needed. Per-domain setup notes whether this is the default domain, starts the
 * domain's exit table, marks the module initialized and registers for unload. Each exit callback
 * empties one table through CallExitFunctions.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static bool perProcessInitialized;

    internal static bool initializedFlag;

    internal static bool nativeInitialized;

    internal static bool nativeInitializedByModule;

    internal static int initializedDomainCount;

    internal unsafe static void* __onexitbegin_m;

    internal unsafe static void* __onexitend_m;

    internal static uint __exit_list_size_m;

    internal static uint __native_dllmain_reason = uint.MaxValue;

    internal static uint __native_vcclrit_reason = uint.MaxValue;

    internal static __enative_startup_state __native_startup_state;

    unsafe static Module1()
    {
        LanguageSupport languageSupport;
        ConstructLanguageSupport(&languageSupport);
        try
        {
            InitializeLanguageSupport(&languageSupport);
        }
        finally
        {
            DestroyLanguageSupport(&languageSupport);
        }
    }

    /// <summary>
    /// Returns a fixed true; MarshalAs U1 makes the bool a single byte on the native side.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcessPart()
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativeInitializers()
    {
        return false;
    }

    internal static void InitializePerProcess()
    {
        if (NeedsNativeInitialization())
        {
            _initatexit_m();
            perProcessInitialized = true;
            initializedFlag = true;
        }
    }

    internal unsafe static void InitializeAppDomain(LanguageSupport* self)
    {
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (isDefaultDomain)
        {
            InitializeDefaultAppDomain(self);
        }
        _initatexit_app_domain();
        initialized = 1;
        RegisterUnloadEvents(self);
    }

    internal unsafe static void RunProcessExitCallbacks()
    {
        ExitCallback(null);
    }

    internal unsafe static void AllocateLockHandle(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal static object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        // Gives null when no handle is stored; otherwise it unboxes the GCHandle and returns its
        // target.
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal unsafe static void FreeLockHandle()
    {
        ((GCHandle)GetLockHandle()).Free();
        // Cleared after Free so that no freed handle value stays stored.
        lockHandle = null;
    }

    internal unsafe static void _app_exit_callback()
    {
        CallExitFunctions(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
    }

    internal unsafe static void _exit_callback()
    {
        CallExitFunctions(ref __onexitbegin_m, ref __onexitend_m);
    }

    // Calls an exit table's functions in reverse order, frees the table, and
    // releases the lock reference that its _initatexit_* took.
    internal unsafe static void CallExitFunctions(ref void* begin, ref void* end)
    {
        if (begin != null)
        {
            void** first = (void**)DecodePointer(begin);
            void** last = (void**)DecodePointer(end);
            // The pre-decrement walks from the last entry down to the first, so functions run in
            // reverse of their table order; when last equals first, none run.
            while (--last >= first)
            {
                ((delegate*<void>)DecodePointer(*last))();
            }
            Marshal.FreeHGlobal(new IntPtr(first));
            // Nulling both ends makes a second call return at once, so the table is not freed and
            // the lock is not released twice.
            begin = null;
            end = null;
            ReleaseLock();
        }
    }
}
