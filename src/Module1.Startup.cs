using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static bool ed;

    internal static bool ee;

    internal static bool ef;

    internal static bool ej;

    internal static int eg;

    internal unsafe static void* eo;

    internal unsafe static void* ep;

    internal static uint en;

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

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool jg()
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool jh()
    {
        return false;
    }

    internal static void jk()
    {
        if (NeedsNativeInitialization())
        {
            _initatexit_m();
            ed = true;
            ee = true;
        }
    }

    internal unsafe static void jy(LanguageSupport* self)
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

    internal unsafe static void kb()
    {
        ExitCallback(null);
    }

    internal unsafe static void ko(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal static object kp()
    {
        ValueType handle = GetLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal unsafe static void kq()
    {
        ((GCHandle)GetLockHandle()).Free();
        lockHandle = null;
    }

    internal unsafe static void _app_exit_callback()
    {
        CallExitFunctions(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
    }

    internal unsafe static void _exit_callback()
    {
        CallExitFunctions(ref eo, ref ep);
    }

    // Calls an exit table's functions in reverse order, frees the table, and
    // releases the lock reference that its _initatexit_* took.
    internal unsafe static void CallExitFunctions(ref void* begin, ref void* end)
    {
        if (begin != null)
        {
            void** first = (void**)DecodePointer(begin);
            void** last = (void**)DecodePointer(end);
            while (--last >= first)
            {
                ((delegate*<void>)DecodePointer(*last))();
            }
            Marshal.FreeHGlobal(new IntPtr(first));
            begin = null;
            end = null;
            ReleaseLock();
        }
    }
}
