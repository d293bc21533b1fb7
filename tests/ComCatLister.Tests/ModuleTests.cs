/*
 * Exercises the unmanaged Module helpers on hand-built ATL structs passed by raw pointer, checking
 * return codes and the field values left behind. Inputs come from stack locals, Marshal
 * allocations or faked headers. Each test then calls a construct, copy, move or tear-down helper
 * and asserts pointer identity, ownership transfer and zeroed counters.
 */
using System;
using System.Runtime.InteropServices;
using ATL;
using Xunit;

public unsafe class ModuleTests
{
    [Fact]
    public void CriticalSectionInitsAndTerms()
    {
        // The struct is left uninitialized on purpose, because InitCriticalSection must fill it
        // in; both calls must return 0.
        CComCriticalSection cs;
        Assert.Equal(0, Module.InitCriticalSection(&cs));
        Assert.Equal(0, Module.TermCriticalSection(&cs));
    }

    [Fact]
    public void WinModuleChecksSizeAndFreesAtoms()
    {
        // A null module and a record with cbSize 40 both yield the same failure code. Only 44
        // succeeds, and after that the create-window list pointer has been reset to null.
        Assert.Equal(unchecked((int)0x80070057), Module.InitWinModule(null));
        _ATL_WIN_MODULE70 module = new() { cbSize = 40, m_pCreateWndList = (void*)1 };
        Assert.Equal(unchecked((int)0x80070057), Module.InitWinModule(&module));
        module.cbSize = 44;
        Assert.Equal(0, Module.InitWinModule(&module));
        Assert.True(module.m_pCreateWndList == null);
        // Four bytes hold two 16-bit atoms, so both counts are 2. TermWinModule must then leave
        // the pointer null and both counts zero.
        module.m_rgWindowClassAtoms = new() { m_aT = (ushort*)Marshal.AllocHGlobal(4), m_nSize = 2, m_nAllocSize = 2 };
        Module.TermWinModule(&module);
        Assert.True(module.m_rgWindowClassAtoms.m_aT == null);
        Assert.Equal(0, module.m_rgWindowClassAtoms.m_nSize + module.m_rgWindowClassAtoms.m_nAllocSize);
    }

    [Fact]
    public void BstrCopiesOrThrows()
    {
        // The copy must own a separate allocation holding the same text, and a null source must
        // yield a null copy.
        CComBSTR source = new() { m_str = (ushort*)Marshal.StringToBSTR("category") }, copy;
        Module.CopyConstructBstr(&copy, &source);
        Assert.True(copy.m_str != source.m_str);
        Assert.Equal("category", Marshal.PtrToStringBSTR((nint)Module.CopyBstr(&copy)));
        source.m_str = null;
        Assert.True(Module.IsBstrNull(Module.CopyConstructBstr(&copy, &source)));

        // This builds a fake BSTR. m_str points two uints past the start, so header[1] sits just
        // before the string, where a BSTR keeps its byte length. Setting it to uint.MaxValue makes
        // the copy size impossible, so the copy must throw OutOfMemoryException.
        var header = stackalloc uint[4];
        header[1] = uint.MaxValue;
        var tooLong = (ushort*)(header + 2);
        Assert.Throws<OutOfMemoryException>(() =>
        {
            CComBSTR tooLongSource = new() { m_str = tooLong }, failed;
            Module.CopyConstructBstr(&failed, &tooLongSource);
        });
    }

    [Fact]
    public void VariantCopiesOrLeavesError()
    {
        // A vt of 3 copies through with its scode. A vt of 99 leaves the copy with vt 10 and an
        // error scode instead of throwing.
        CComVariant source = new() { vt = 3, scode = 42 }, copy;
        Module.CopyConstructVariant(&copy, &source);
        Assert.Equal(3, copy.vt);
        Assert.Equal(42, copy.scode);
        source.vt = 99;
        Module.CopyConstructVariant(&copy, &source);
        Assert.Equal(10, copy.vt);
        Assert.Equal(unchecked((int)0x80020008), copy.scode);
    }

    [Fact]
    public void HandleAndKeyOwnershipMoves()
    {
        // Move construction transfers the pointer and nulls the source. Detach then returns it and
        // nulls the target, so each handle has one owner at a time.
        CHandle source = new() { m_h = (void*)0x1234 }, target;
        Module.MoveConstructHandle(&target, &source);
        Assert.True(source.m_h == null);
        Assert.True(Module.DetachHandle(&target) == (void*)0x1234);
        Assert.True(target.m_h == null);

        CRegKey sourceKey = new() { m_hKey = (HKEY__*)0x5678 }, targetKey;
        Module.MoveConstructRegKey(&targetKey, &sourceKey);
        Assert.True(sourceKey.m_hKey == null);
        Assert.True(Module.DetachRegKey(&targetKey) == (HKEY__*)0x5678);
        Assert.True(targetKey.m_hKey == null);
    }

    [Fact]
    public void StringBufferReadsAndFrees()
    {
        StringBuffer buffer;
        // A constructed buffer reports length 0. The hand-built one reports its stored
        // m_nDataLength of 2, not its allocated length of 3.
        Module.ConstructStringBuffer(&buffer);
        Assert.Equal(0, Module.GetStringLength(&buffer));
        buffer = new() { m_pszData = (ushort*)Marshal.StringToHGlobalUni("ab"), m_nDataLength = 2, m_nAllocLength = 3 };
        Assert.Equal(2, Module.GetStringLength(&buffer));
        Assert.Equal('b', (char)*Module.GetCharAt(&buffer, 1));
        // DestroyStringBuffer must null the data pointer and zero both lengths.
        Module.DestroyStringBuffer(&buffer);
        Assert.True(buffer.m_pszData == null);
        Assert.Equal(0, buffer.m_nDataLength + buffer.m_nAllocLength);
    }

    [Fact]
    public void PointerSwapKeepsWholePointers()
    {
        // Two real allocations give distinct full-width addresses, so these checks show that the
        // exchange returns the old pointer and stores the new one intact.
        void* old = (void*)Marshal.AllocHGlobal(1), next = (void*)Marshal.AllocHGlobal(1), slot = old;
        Assert.True(Module.InterlockedExchangePointer(&slot, next) == old);
        Assert.True(slot == next);
    }
}
