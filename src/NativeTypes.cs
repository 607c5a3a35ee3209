// Win32 types named in Module1's imports and WinMain; only pointers to them are passed.
internal struct _OVERLAPPED
{
}

internal struct _SECURITY_ATTRIBUTES
{
}

internal struct HINSTANCE__
{
}

/// <summary>
/// Room for ten pointer slots (eight bytes each, enough on 32- and 64-bit), filled by
/// Module1.ConstructHelper and freed by DestroyHelper.
/// </summary>
internal unsafe struct Helper
{
    private fixed long slots[10];
}
