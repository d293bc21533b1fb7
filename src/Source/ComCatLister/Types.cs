/*
 * Declares the unmanaged data shapes that the module code reaches through raw pointers. Empty
 * structs serve as pointee types, and fixed-size layouts reserve bytes without naming any fields.
 * Small wrapper structs in the ATL namespace hold one handle, string or interface pointer,
 * sometimes with length counters. None of these types has methods; the Module routines exercised
 * by the tests read and write their fields directly.
 */
using System.Runtime.InteropServices;

struct _OSVERSIONINFOA { }

struct _s__ThrowInfo { }

struct _GUID { }

struct IUnknown { }

struct HINSTANCE__ { }

struct HKEY__ { }

struct IEnumCATEGORYINFO { }

struct IEnumGUID { }

/// <summary>
/// The Size setting fixes the byte count, so the struct can be embedded by value in another layout
/// while its contents stay unnamed.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 40)]
struct _RTL_CRITICAL_SECTION { }

[StructLayout(LayoutKind.Sequential, Size = 24)]
struct tagVARIANT { }

namespace ATL
{
    struct CAtlException
    {
        public int m_hr;
    }

    struct CComCriticalSection
    {
        public _RTL_CRITICAL_SECTION m_sec;
    }

    unsafe struct CAtlBaseModule
    {
        public HINSTANCE__* m_hInst;
    }

    unsafe struct CComBSTR
    {
        public ushort* m_str;
    }

    /// <summary>
    /// Explicit offsets put the type tag at byte 0 and the status code at byte 8 inside a 24-byte
    /// block; the remaining bytes are left unnamed.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    struct CComVariant
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public int scode;
    }

    unsafe struct CHandle
    {
        public void* m_h;
    }

    unsafe struct CRegKey
    {
        public HKEY__* m_hKey;
    }

    /// <summary>
    /// Holds an element pointer plus used and allocated counts; tear-down code is expected to null
    /// the pointer and zero both counts.
    /// </summary>
    unsafe struct CSimpleArray
    {
        public ushort* m_aT;
        public int m_nSize;
        public int m_nAllocSize;
    }

    /// <summary>
    /// Initialization rejects the record unless cbSize holds the value it expects.
    /// </summary>
    unsafe struct _ATL_WIN_MODULE70
    {
        public uint cbSize;
        public CComCriticalSection m_csWindowCreate;
        public CSimpleArray m_rgWindowClassAtoms;
        public void* m_pCreateWndList;
    }

    unsafe struct StringBuffer
    {
        public ushort* m_pszData;
        public int m_nDataLength;
        public int m_nAllocLength;
    }

    /// <summary>
    /// Single-pointer holders: some point at the empty interface structs above, the rest hold
    /// untyped pointers.
    /// </summary>
    unsafe struct UnknownPtr
    {
        public IUnknown* p;
    }

    unsafe struct ObjectPtr
    {
        public void* p;
    }

    unsafe struct BstrPtr
    {
        public void* p;
    }

    unsafe struct ComPtr
    {
        public void* p;
    }

    unsafe struct CategoryEnumPtr
    {
        public IEnumCATEGORYINFO* p;
    }

    unsafe struct ClassEnumPtr
    {
        public IEnumGUID* p;
    }

    struct ObjectInterface { }

    struct CategoryEnumInterface { }

    struct ClassEnumInterface { }
}
