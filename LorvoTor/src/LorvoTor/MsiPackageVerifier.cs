/*
 * Checks that an MSI file carries the expected identity properties, using the Windows Installer
 * API from msi.dll. Verify opens the database and checks each property against its expected value.
 * Any mismatch, missing property or API failure throws InvalidDataException. ReadProperty runs a
 * parameterized query on the Property table for one name and reads the value with a
 * measure-then-read call pair. Every handle is a plain uint and is released in finally blocks,
 * innermost first.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LorvoTor;

internal static class MsiPackageVerifier
{
    internal const uint ErrorSuccess = 0;
    /// <summary>
    /// Returned when the buffer is too small; ReadProperty accepts it only from its measuring call.
    /// </summary>
    internal const uint ErrorMoreData = 234;
    /// <summary>
    /// MsiViewFetch returns this when no row matched, which ReadProperty reports as a missing
    /// property.
    /// </summary>
    internal const uint ErrorNoMoreItems = 259;
    internal const string ExpectedUpgradeCode = "{5CB8D21B-83E4-45AE-AACD-8FC28AF5C01F}";
    private const string ExpectedProductName = "NorveRio POS";

    [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string databasePath, nint persist, out uint database);

    [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);

    [DllImport("msi.dll", ExactSpelling = true)]
    private static extern uint MsiCreateRecord(uint parameterCount);

    [DllImport("msi.dll", EntryPoint = "MsiRecordSetStringW", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordSetString(uint record, uint field, string value);

    [DllImport("msi.dll", ExactSpelling = true)]
    private static extern uint MsiViewExecute(uint view, uint record);

    [DllImport("msi.dll", ExactSpelling = true)]
    private static extern uint MsiViewFetch(uint view, out uint record);

    [DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder? value, ref uint valueLength);

    [DllImport("msi.dll", ExactSpelling = true)]
    private static extern uint MsiViewClose(uint view);

    [DllImport("msi.dll", ExactSpelling = true)]
    private static extern uint MsiCloseHandle(uint handle);

    /// <summary>
    /// Every property must match exactly, including case, and the first mismatch in the order below
    /// is the one reported. The ProductCode is only required to be a GUID; its value is not
    /// compared.
    /// </summary>
    public static void Verify(
        string filePath,
        string expectedManufacturer,
        string expectedReleaseVersion,
        string expectedMsiVersion)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("MSI package verification requires Windows.");
        }

        // A zero persist argument opens the database read-only, so verification never writes to
        // the package.
        ThrowIfFailed(MsiOpenDatabase(filePath, nint.Zero, out var database), "open the MSI database");
        try
        {
            VerifyProperty(database, "ProductName", ExpectedProductName);
            VerifyProperty(database, "Manufacturer", expectedManufacturer);
            VerifyProperty(database, "ProductVersion", expectedMsiVersion);
            VerifyProperty(database, "UpgradeCode", ExpectedUpgradeCode);
            VerifyProperty(database, "NORVERIO_RELEASE_VERSION", expectedReleaseVersion);
            VerifyProperty(database, "NORVERIO_PACKAGE_ARCHITECTURE", "x64");

            // Guid.TryParse accepts both braced and unbraced forms here.
            var productCode = ReadProperty(database, "ProductCode");
            if (!Guid.TryParse(productCode, out _))
            {
                throw new InvalidDataException($"MSI ProductCode '{productCode}' is not a GUID.");
            }
        }
        finally
        {
            _ = MsiCloseHandle(database);
        }
    }

    private static void VerifyProperty(uint database, string name, string expectedValue)
    {
        var actual = ReadProperty(database, name);
        if (!string.Equals(actual, expectedValue, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"MSI property {name} was '{actual}', expected '{expectedValue}'.");
        }
    }

    /// <summary>
    /// The name is bound to the `?` marker through record field 1 rather than spliced into the
    /// query text.
    /// </summary>
    private static string ReadProperty(uint database, string name)
    {
        var result = MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = ?", out var view);
        ThrowIfFailed(result, $"query MSI property {name}");
        try
        {
            var record = MsiCreateRecord(1);
            if (record == 0)
            {
                throw new InvalidDataException("Windows Installer could not allocate a query record.");
            }

            try
            {
                ThrowIfFailed(MsiRecordSetString(record, 1, name), $"bind MSI property {name}");
                ThrowIfFailed(MsiViewExecute(view, record), $"execute MSI property query for {name}");
            }
            finally
            {
                // The parameter record is only needed for execution, so it is closed before
                // fetching.
                _ = MsiCloseHandle(record);
            }

            // Only the first matching row is fetched and read.
            result = MsiViewFetch(view, out var valueRecord);
            if (result == ErrorNoMoreItems)
            {
                throw new InvalidDataException($"MSI property {name} is missing.");
            }

            ThrowIfFailed(result, $"fetch MSI property {name}");
            try
            {
                var length = 0u;
                // A null buffer with length 0 asks only for the value's length in characters,
                // excluding the terminating null.
                result = MsiRecordGetString(valueRecord, 1, null, ref length);
                if (result != ErrorSuccess && result != ErrorMoreData)
                {
                    ThrowIfFailed(result, $"measure MSI property {name}");
                }

                // One extra slot holds the terminating null. For example, "x64" measures 3, so the
                // buffer capacity is 4.
                var builder = new StringBuilder(checked((int)length + 1));
                // On input the length must be the full buffer size, including room for the
                // terminator.
                length = (uint)builder.Capacity;
                ThrowIfFailed(MsiRecordGetString(valueRecord, 1, builder, ref length), $"read MSI property {name}");
                return builder.ToString();
            }
            finally
            {
                _ = MsiCloseHandle(valueRecord);
            }
        }
        finally
        {
            // The view is closed before its handle is released.
            _ = MsiViewClose(view);
            _ = MsiCloseHandle(view);
        }
    }

    /// <summary>
    /// Any nonzero code, ErrorMoreData included, becomes an exception that names the failed step
    /// and the numeric error.
    /// </summary>
    private static void ThrowIfFailed(uint result, string operation)
    {
        if (result != ErrorSuccess)
        {
            throw new InvalidDataException($"Windows Installer could not {operation} (error {result}).");
        }
    }
}
