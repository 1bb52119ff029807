using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

internal partial class Module1
{
    internal static int bk;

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

    internal unsafe static std.h* fn(std.h* self, ushort* _Ptr, uint _Count)
    {
        uint capacity = (uint)(*(int*)((nint)self + 20));
        ushort* data = 8u <= capacity ? *(ushort**)self : (ushort*)self;
        if (IsInsideWString(self, _Ptr))
        {
            return fn(self, self, (uint)(((nint)_Ptr - (nint)data) >> 1), _Count);
        }
        if (capacity < _Count)
        {
            ushort* buffer = (ushort*)@new(((_Count | 7u) + 1u) * 2u);
            if (8u <= capacity)
            {
                delete(data);
            }
            data = buffer;
            *(ushort**)self = data;
            *(int*)((nint)self + 20) = (int)(_Count | 7u);
        }
        memcpy(data, _Ptr, _Count * 2u);
        *(int*)((nint)self + 16) = (int)_Count;
        data[_Count] = 0;
        return self;
    }

    internal unsafe static std.h* fn(std.h* self, std.h* _Right, uint _Roff, uint _Count)
    {
        uint count = (uint)(*(int*)((nint)_Right + 16)) - _Roff;
        if (_Count < count)
        {
            count = _Count;
        }
        ushort* data = 8u <= (uint)(*(int*)((nint)_Right + 20)) ? *(ushort**)_Right : (ushort*)_Right;
        if (self != _Right)
        {
            return fn(self, data + _Roff, count);
        }
        memmove(data, data + _Roff, count * 2u);
        *(int*)((nint)self + 16) = (int)count;
        data[count] = 0;
        return self;
    }

    internal unsafe static CommonManaged.CCommandWrapper* ge(CommonManaged.CCommandWrapper* self, ushort* i_sName, ushort* i_sDisplayName, ushort* i_sDescription)
    {
        AllocateStringHandle((am*)((nint)self + 4));
        SetCommandValue((aa*)((nint)self + 4), new Ixdalin.BIS.CommonRequirementsImpl.Command(new string((char*)i_sName), new string((char*)i_sDisplayName), new string((char*)i_sDescription)));
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool gc(ushort** sEncryptedPassword, std.h* sPassword)
    {
        byte[] password;
        try
        {
            password = ProtectedData.Unprotect(Convert.FromBase64String(new string((char*)*sEncryptedPassword)), null, DataProtectionScope.LocalMachine);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
        ToWString(Encoding.Unicode.GetString(password), sPassword);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool gb()
    {
        return AssemblyFileExists("BisBase.Core.dll");
    }

    internal unsafe static void hd(BisPerformanceCountersWrapper.CBisPerformanceCounter* self)
    {
        DestroyWString(GetCounterName(self));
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
