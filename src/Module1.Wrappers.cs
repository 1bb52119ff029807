/*
 * Works on native objects through fixed byte offsets: std::wstring assignment, the command
 * wrapper's handle, DPAPI password decryption into a wstring, and counter teardown. The wstring
 * layout drives most of it. Capacity at +20 decides whether the text lives in the 8-char inline
 * buffer (capacity below 8) or behind a heap pointer at 0. Size sits at +16.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

internal partial class Module1
{
    internal static int loggerRegistered;

    internal unsafe static std.wstring* AssignWString(std.wstring* self, ushort* _Ptr, uint _Count)
    {
        uint capacity = (uint)(*(int*)((nint)self + 20));
        ushort* data = 8u <= capacity ? *(ushort**)self : (ushort*)self;
        if (IsInsideWString(self, _Ptr))
        {
            // A source inside this string's own buffer becomes an offset, in chars, from the byte
            // difference shifted right by one. The other overload then moves the text within the
            // buffer.
            return AssignWString(self, self, (uint)(((nint)_Ptr - (nint)data) >> 1), _Count);
        }
        if (capacity < _Count)
        {
            // Rounds the capacity up to a value ending in binary 111 and adds one char for the
            // terminator: 22 chars gives capacity 23 and a 24-char, 48-byte buffer.
            ushort* buffer = (ushort*)@new(((_Count | 7u) + 1u) * 2u);
            // The old buffer is deleted only if it was on the heap.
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
        // Capacity is at least the size here, and the buffer has one char more, so the terminator
        // slot exists.
        data[_Count] = 0;
        return self;
    }

    internal unsafe static std.wstring* AssignWString(std.wstring* self, std.wstring* _Right, uint _Roff, uint _Count)
    {
        // Counts the chars past the offset, clipped to _Count: 11 chars from offset 8 of the
        // 19-char "Zone 3: Treppenhaus" keep "Treppenhaus".
        uint count = (uint)(*(int*)((nint)_Right + 16)) - _Roff;
        if (_Count < count)
        {
            count = _Count;
        }
        ushort* data = 8u <= (uint)(*(int*)((nint)_Right + 20)) ? *(ushort**)_Right : (ushort*)_Right;
        if (self != _Right)
        {
            return AssignWString(self, data + _Roff, count);
        }
        // Same string: memmove, because source and target overlap.
        memmove(data, data + _Roff, count * 2u);
        *(int*)((nint)self + 16) = (int)count;
        data[count] = 0;
        return self;
    }

    internal unsafe static CommonManaged.CCommandWrapper* ConstructCommandWrapper(CommonManaged.CCommandWrapper* self, ushort* i_sName, ushort* i_sDisplayName, ushort* i_sDescription)
    {
        // Both handle layouts are an int GCHandle at 0: the same empty handle serves the command.
        AllocateStringHandle((StringHandle*)((nint)self + 4));
        SetCommandValue((CommandHandle*)((nint)self + 4), new Ixdalin.BIS.CommonRequirementsImpl.Command(new string((char*)i_sName), new string((char*)i_sDisplayName), new string((char*)i_sDescription)));
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool UnprotectPassword(ushort** sEncryptedPassword, std.wstring* sPassword)
    {
        byte[] password;
        try
        {
            // There is no extra entropy and the scope is machine-wide, so any account on the
            // machine that protected the data can decrypt it.
            password = ProtectedData.Unprotect(Convert.FromBase64String(new string((char*)*sEncryptedPassword)), null, DataProtectionScope.LocalMachine);
        }
        catch (FormatException)
        {
            // Bad base64 and failed decryption both return false before sPassword is touched.
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
        // The decrypted bytes are read as UTF-16 text.
        ToWString(Encoding.Unicode.GetString(password), sPassword);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ConcentratorAssemblyExists()
    {
        return AssemblyFileExists("BisBase.Core.dll");
    }

    internal unsafe static void DestroyPerformanceCounter(BisPerformanceCountersWrapper.CBisPerformanceCounter* self)
    {
        // Only the name string at +12 is destroyed; the memory of the counter block stays with
        // whoever allocated it.
        DestroyWString(GetCounterName(self));
    }
}
