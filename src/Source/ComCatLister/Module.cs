/*
 * Declares Win32, OLE and C runtime entry points, and static helpers that act as constructors,
 * copy and move routines, accessors and destructors for ATL-style structs reached through raw
 * pointers. Each helper takes the target struct pointer first and changes its fields in place;
 * constructors return that same pointer so they can be used in expressions. Ownership moves either
 * by nulling the source field (handles, registry keys) or by allocating a fresh copy (BSTRs,
 * VARIANTs). Buffers are released with the C runtime free, and their size fields are reset to
 * zero. The constructors that null the p field must run before any accessor reads it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using ATL;

internal unsafe partial class Module
{
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern int InterlockedExchange(int* p0, int p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern uint GetACP();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern int GetLocaleInfoA(uint p0, uint p1, sbyte* p2, int p3);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern uint GetThreadLocale();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern int GetVersionExA(_OSVERSIONINFOA* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern void RaiseException(uint p0, uint p1, uint p2, uint* p3);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("VCRUNTIME140", CallingConvention = CallingConvention.StdCall, SetLastError = true, PreserveSig = true)]
    public static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern void InitializeCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("OLEAUT32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern uint SysStringByteLen(ushort* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("OLEAUT32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern ushort* SysAllocStringByteLen(sbyte* p0, uint p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("OLEAUT32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern int VariantCopy(tagVARIANT* p0, tagVARIANT* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true, PreserveSig = true)]
    public static extern void free(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("OLE32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern int CoCreateInstance(_GUID* p0, IUnknown* p1, uint p2, _GUID* p3, void** p4);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("USER32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern int UnregisterClassA(sbyte* p0, HINSTANCE__* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("OLE32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern void CoUninitialize();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("OLE32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern int ProgIDFromCLSID(_GUID* p0, ushort** p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true, PreserveSig = true)]
    public static extern int wcscmp(ushort* p0, ushort* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("OLE32", CallingConvention = CallingConvention.Winapi, SetLastError = true, PreserveSig = true)]
    public static extern int CoInitialize(void* p0);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void NativeEntry();

    /// <summary>
    /// Swaps the pointer atomically by treating it as a pointer-sized integer, and returns the
    /// value that was there before the swap.
    /// </summary>
    public static void* InterlockedExchangePointer(void** pp, void* pNew) => (void*)System.Threading.Interlocked.Exchange(ref *(nint*)pp, (nint)pNew);

    /// <summary>
    /// Returns the fixed value 3 without calling GetACP or GetThreadLocale, so the result does not
    /// depend on system or thread settings.
    /// </summary>
    public static uint GetConversionAcp() => 3u;

    /// <summary>
    /// Raises the exception with no arguments, passing a count of zero and a null argument array.
    /// </summary>
    public static void RaiseNativeException(uint dwExceptionCode, uint dwExceptionFlags) => RaiseException(dwExceptionCode, dwExceptionFlags, 0, null);

    [SpecialName]
    public static CAtlException* ConstructAtlException(CAtlException* h, int hr)
    {
        // Only records the HRESULT and does not throw; callers throw separately through
        // ThrowAtlException.
        h->m_hr = hr;
        return h;
    }

    /// <summary>
    /// Marshal.ThrowExceptionForHR returns without throwing for success codes (hr &gt;= 0), so only
    /// failure codes turn into a managed exception.
    /// </summary>
    public static void ThrowAtlException(int hr) => Marshal.ThrowExceptionForHR(hr);

    public static int InitCriticalSection(CComCriticalSection* h)
    {
        int hr = 0;
        try
        {
            InitializeCriticalSection((_RTL_CRITICAL_SECTION*)h);
        }
        catch
        {
            // A failure while initialising is caught, and one specific native exception code maps
            // to the out-of-memory HRESULT that CopyConstructBstr also uses. Every other code maps
            // to a general failure HRESULT; the method returns 0 when initialisation succeeds.
            hr = Marshal.GetExceptionCode() == unchecked((int)0xC0000017) ? unchecked((int)0x8007000E) : unchecked((int)0x80004005);
        }
        return hr;
    }

    public static int TermCriticalSection(CComCriticalSection* h)
    {
        // Returns 0 unconditionally, because DeleteCriticalSection reports no result.
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)h); return 0;
    }

    public static HINSTANCE__* GetModuleInstance(CAtlBaseModule* h) => h->m_hInst;

    [SpecialName]
    public static CComBSTR* CopyConstructBstr(CComBSTR* h, CComBSTR* src)
    {
        ushort* copy;
        var str = src->m_str;
        // Copies by byte length rather than by character count, so embedded nulls and odd byte
        // lengths survive. For example, a 6-byte source gets a new 6-byte allocation, and a null
        // source stays null without allocating.
        if (str == null)
            copy = null;
        else
            copy = SysAllocStringByteLen((sbyte*)str, SysStringByteLen(str));
        // The field is assigned before the check so the destination holds null, not an old value,
        // if the throw below happens. Only a failed allocation for a non-null source throws.
        h->m_str = copy;
        if (src->m_str != null && copy == null)
            ThrowAtlException(unchecked((int)0x8007000E));
        return h;
    }

    public static ushort* CopyBstr(CComBSTR* h)
    {
        var str = h->m_str;
        if (str == null)
            return null;
        // The caller owns the returned BSTR; the struct's own string is left unchanged.
        return SysAllocStringByteLen((sbyte*)str, SysStringByteLen(str));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static bool IsBstrNull(CComBSTR* h) => h->m_str == null;

    [SpecialName]
    public static CComVariant* CopyConstructVariant(CComVariant* h, CComVariant* varSrc)
    {
        // Marks the destination empty first because VariantCopy clears the destination before
        // copying, and whatever the field held beforehand must not be treated as a live value.
        h->vt = 0;
        int hr = VariantCopy((tagVARIANT*)h, (tagVARIANT*)varSrc);
        if (hr < 0)
        {
            // A failed copy is stored in the variant as an error value carrying the HRESULT,
            // instead of being thrown.
            h->vt = (ushort)VarEnum.VT_ERROR; h->scode = hr;
        }
        return h;
    }

    /// <summary>
    /// Unlike InternalCopyVariant, this returns the HRESULT and leaves the destination as
    /// VariantCopy left it.
    /// </summary>
    public static int CopyVariant(CComVariant* h, tagVARIANT* pSrc) => VariantCopy((tagVARIANT*)h, pSrc);

    public static void InternalCopyVariant(CComVariant* h, tagVARIANT* pSrc)
    {
        int hr = VariantCopy((tagVARIANT*)h, pSrc);
        if (hr < 0)
        {
            h->vt = (ushort)VarEnum.VT_ERROR; h->scode = hr;
        }
    }

    [SpecialName]
    public static CHandle* MoveConstructHandle(CHandle* h, CHandle* source)
    {
        h->m_h = null;
        // Nulling the source leaves only one struct owning the handle, so the handle is not closed
        // twice.
        var handle = source->m_h; source->m_h = null; h->m_h = handle;
        return h;
    }

    public static void AttachHandle(CHandle* h, void* hNew) => h->m_h = hNew;

    public static void* DetachHandle(CHandle* h)
    {
        // The struct gives up the handle, and the caller becomes responsible for closing it.
        var handle = h->m_h; h->m_h = null; return handle;
    }

    public static void TermWinModule(_ATL_WIN_MODULE70* h)
    {
        // Only frees the atom array and resets the counts; no window class is unregistered here.
        var atoms = &h->m_rgWindowClassAtoms;
        var a = atoms->m_aT; if (a != null)
        {
            free(a); atoms->m_aT = null;
        }
        atoms->m_nSize = 0;
        atoms->m_nAllocSize = 0;
    }

    [SpecialName]
    public static CRegKey* MoveConstructRegKey(CRegKey* h, CRegKey* key)
    {
        // Same move pattern as MoveConstructHandle: the source key is cleared so that only the
        // destination owns it.
        h->m_hKey = null; var hKey = key->m_hKey; key->m_hKey = null; h->m_hKey = hKey;
        return h;
    }

    public static HKEY__* DetachRegKey(CRegKey* h)
    {
        var hKey = h->m_hKey; h->m_hKey = null; return hKey;
    }

    public static void AttachRegKey(CRegKey* h, HKEY__* hKey) => h->m_hKey = hKey;

    public static int InitWinModule(_ATL_WIN_MODULE70* pWinModule)
    {
        // A null pointer and a size mismatch return the same HRESULT. The struct must declare
        // exactly 44 bytes in cbSize, otherwise nothing is initialised.
        if (pWinModule == null) return unchecked((int)0x80070057);
        if (pWinModule->cbSize != 44) return unchecked((int)0x80070057);
        // The list is cleared before the critical section is set up, and the section's HRESULT
        // becomes the result.
        pWinModule->m_pCreateWndList = null;
        return InitCriticalSection(&pWinModule->m_csWindowCreate);
    }

    [SpecialName]
    public static StringBuffer* ConstructStringBuffer(StringBuffer* h)
    {
        h->m_pszData = null;
        h->m_nDataLength = 0;
        h->m_nAllocLength = 0;
        return h;
    }

    public static void DestroyStringBuffer(StringBuffer* h)
    {
        // Matches EmptyStringBuffer: the buffer is freed, the pointer is nulled and both lengths
        // are reset, so either call leaves the struct freshly constructed.
        var a = h->m_pszData; if (a != null)
        {
            free(a); h->m_pszData = null;
        }
        h->m_nDataLength = 0;
        h->m_nAllocLength = 0;
    }

    public static int GetStringLength(StringBuffer* h) => h->m_nDataLength;

    public static void EmptyStringBuffer(StringBuffer* h)
    {
        var a = h->m_pszData; if (a != null)
        {
            free(a); h->m_pszData = null;
        }
        h->m_nDataLength = 0;
        h->m_nAllocLength = 0;
    }

    public static ushort* GetCharAt(StringBuffer* h, int nIndex)
    {
        // Valid indexes are 0 to length-1. With a length of 5, index 4 returns a pointer to the
        // fifth character, while index 5 or -1 raises a native exception instead of returning.
        if (nIndex >= 0 && nIndex < h->m_nDataLength)
            return h->m_pszData + nIndex;
        RaiseException(0xC000008C, 1, 0, null); return null;
    }

    [SpecialName]
    public static UnknownPtr* ConstructUnknownPtr(UnknownPtr* h)
    {
        h->p = null; return h;
    }

    /// <summary>
    /// Casts the stored pointer without a null check, so the matching construct helper and a
    /// successful creation must come first.
    /// </summary>
    public static ObjectInterface* GetObjectInterface(ObjectPtr* h) => (ObjectInterface*)h->p;

    [SpecialName]
    public static BstrPtr* ConstructBstrPtr(BstrPtr* h)
    {
        h->p = null; return h;
    }

    /// <summary>
    /// Returns the address of the struct itself, which relies on p being its first field; callers
    /// use it as the out parameter that receives the enumerator.
    /// </summary>
    public static IEnumCATEGORYINFO** GetCategoryEnumAddress(CategoryEnumPtr* h) => (IEnumCATEGORYINFO**)h;

    public static CategoryEnumInterface* GetCategoryEnumInterface(CategoryEnumPtr* h) => (CategoryEnumInterface*)h->p;

    [SpecialName]
    public static ComPtr* ConstructComPtr(ComPtr* h)
    {
        h->p = null; return h;
    }

    /// <summary>
    /// Same layout reliance as GetCategoryEnumAddress: the struct's own address stands in for the
    /// address of its p field.
    /// </summary>
    public static IEnumGUID** GetClassEnumAddress(ClassEnumPtr* h) => (IEnumGUID**)h;

    public static ClassEnumInterface* GetClassEnumInterface(ClassEnumPtr* h) => (ClassEnumInterface*)h->p;

    [SpecialName]
    public static ObjectPtr* ConstructObjectPtr(ObjectPtr* h)
    {
        h->p = null; return h;
    }

    [SpecialName]
    public static CategoryEnumPtr* ConstructCategoryEnumPtr(CategoryEnumPtr* h)
    {
        h->p = null; return h;
    }

    [SpecialName]
    public static ClassEnumPtr* ConstructClassEnumPtr(ClassEnumPtr* h)
    {
        h->p = null; return h;
    }
}

namespace Sage.ComponentServices
{
    /// <summary>
    /// Holds only a size constant and an empty constructor; the listing logic is in the native
    /// helpers above.
    /// </summary>
    public class ComCategoryLister
    {
        /// <summary>
        /// Upper bound, in characters, for a category name.
        /// </summary>
        public const int MAX_CATEGORY_NAME_SIZE = 100;

        public ComCategoryLister()
        {
        }
    }
}
