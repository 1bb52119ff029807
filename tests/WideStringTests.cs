/*
 * Checks the wstring helpers against the native layout. It covers where short and long text is
 * kept, which pointers count as inside a string, copying and assigning, and assigning from the
 * string's own text.
 */
using Xunit;

public unsafe class WideStringTests
{
    // The text of a native std::wstring, checked for its zero terminator.
    internal static string Read(std.wstring* text)
    {
        int size = *(int*)((nint)text + 16);
        // A capacity of 8 or more means the text is behind the pointer at 0; below 8 it is inline.
        char* data = 8 <= *(int*)((nint)text + 20) ? *(char**)text : (char*)text;
        Assert.Equal('\0', data[size]);
        return new string(data, 0, size);
    }

    [Fact]
    public void ToWStringKeepsShortTextInPlaceAndLongTextOnTheHeap()
    {
        byte* shortBuffer = stackalloc byte[sizeof(std.wstring)];
        byte* longBuffer = stackalloc byte[sizeof(std.wstring)];
        std.wstring* shortText = Module1.ConstructWString((std.wstring*)shortBuffer);
        std.wstring* longText = Module1.ConstructWString((std.wstring*)longBuffer);
        Module1.ToWString("Tür 7", shortText);
        Module1.ToWString("Haupteingang Gebäude B", longText);
        Assert.Equal("Tür 7", Read(shortText));
        // "Tür 7" has 5 chars and fits the 8-char inline buffer, so the capacity stays 7.
        Assert.Equal(7, *(int*)(shortBuffer + 20));
        Assert.Equal("Haupteingang Gebäude B", Read(longText));
        Assert.Equal(22, *(int*)(longBuffer + 16));
        // 22 chars do not fit inline, so the text moves to the heap with a capacity of at least
        // 22.
        Assert.True(*(int*)(longBuffer + 20) >= 22);

        ushort* data = *(ushort**)longText;
        Assert.True(Module1.IsInsideWString(longText, data + 21));
        // data + 21 is the last char; data + 22 holds the terminator and already counts as
        // outside.
        Assert.False(Module1.IsInsideWString(longText, data + 22));
        Assert.False(Module1.IsInsideWString(shortText, data));

        Module1.DestroyWString(longText);
        // Destroying a heap string leaves it empty and inline again, with capacity 7.
        Assert.Equal(7, *(int*)(longBuffer + 20));
        Assert.Equal("", Read(longText));
        Module1.DestroyWString(shortText);
    }

    [Fact]
    public void CopiesEqualTheirSourceAndGrowAsNeeded()
    {
        byte* sourceBuffer = stackalloc byte[sizeof(std.wstring)];
        byte* copyBuffer = stackalloc byte[sizeof(std.wstring)];
        byte* assignedBuffer = stackalloc byte[sizeof(std.wstring)];
        std.wstring* source = Module1.ConstructWString((std.wstring*)sourceBuffer);
        Module1.ToWString("Melder 12", source);
        std.wstring* copy = Module1.ConstructWString((std.wstring*)copyBuffer, source);
        std.wstring* assigned = Module1.ConstructWString((std.wstring*)assignedBuffer);
        Module1.ToWString("kurz", assigned);
        Assert.Equal("Melder 12", Read(copy));
        // "kurz" sits inline, and the 9-char source needs more than the inline capacity of 7.
        Assert.Equal("Melder 12", Read(Module1.AssignWString(assigned, source)));

        // from a heap buffer to a larger one
        Module1.ToWString("Brandmelderzentrale Nord, Linie 4", assigned);
        Assert.Equal("Brandmelderzentrale Nord, Linie 4", Read(assigned));
        Module1.DestroyWString(source);
        Module1.DestroyWString(copy);
        Module1.DestroyWString(assigned);
    }

    [Fact]
    public void AssigningFromInsideItselfKeepsThatPart()
    {
        byte* buffer = stackalloc byte[sizeof(std.wstring)];
        std.wstring* text = Module1.ConstructWString((std.wstring*)buffer);
        Module1.ToWString("Zone 3: Treppenhaus", text);
        // The source points 8 chars into the string's own heap buffer, past "Zone 3: ", and takes
        // 11 chars.
        Module1.AssignWString(text, *(ushort**)text + 8, 11u);
        Assert.Equal("Treppenhaus", Read(text));
        Module1.DestroyWString(text);
    }
}
