/*
 * Tests DecryptPassword. A machine-scope DPAPI blob in base64 decrypts back to its text, and bad
 * input returns false without changing the target string.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public unsafe class PasswordTests
{
    private static bool Decrypt(string encrypted, std.wstring* password)
    {
        fixed (char* text = encrypted)
        {
            // The call takes a pointer to the text pointer; the fixed string supplies a
            // zero-terminated UTF-16 buffer.
            ushort* pointer = (ushort*)text;
            return Module1.DecryptPassword(&pointer, password);
        }
    }

    [Fact]
    public void ProtectedPasswordComesBackWhole()
    {
        byte* buffer = stackalloc byte[sizeof(std.wstring)];
        std.wstring* password = Module1.ConstructWString((std.wstring*)buffer);
        // The text is encoded as UTF-16, so non-ASCII text such as the umlaut is covered.
        string encrypted = Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes("Zutritt-Ä7!"), null, DataProtectionScope.LocalMachine));
        Assert.True(Decrypt(encrypted, password));
        Assert.Equal("Zutritt-Ä7!", WideStringTests.Read(password));
        Module1.DestroyWString(password);
    }

    [Fact]
    public void TextThatIsNotBase64OrDoesNotDecryptLeavesThePassword()
    {
        byte* buffer = stackalloc byte[sizeof(std.wstring)];
        std.wstring* password = Module1.ConstructWString((std.wstring*)buffer);
        Module1.ToWString("old", password);
        Assert.False(Decrypt("not base64!", password));
        // This is valid base64 of 64 zero bytes, which is not a DPAPI blob and so fails to
        // decrypt.
        Assert.False(Decrypt(Convert.ToBase64String(new byte[64]), password));
        Assert.Equal("old", WideStringTests.Read(password));
    }
}
