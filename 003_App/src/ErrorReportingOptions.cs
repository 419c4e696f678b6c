/// <summary>
/// Bit flags meant to be combined, so NotOnCrash | NotOnHang gives 3; None (0) sets no flag.
/// </summary>
[System.Flags]
internal enum ErrorReportingOptions
{
    None = 0,
    NotOnCrash = 1,
    NotOnHang = 2,
    NotOnPatch = 4,
    NotOnReboot = 8
}
