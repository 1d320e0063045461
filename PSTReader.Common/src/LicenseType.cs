using System;

namespace PSTReader.Common
{
    /// <summary>
    /// Type of a license.
    /// </summary>
    [Flags]
    public enum LicenseType
    {
        Invalid = 0,
        Personal = 1,
        Per5user = 2,
        Trial = 4
    }
}
