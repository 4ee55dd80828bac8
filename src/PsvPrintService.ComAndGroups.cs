/*
 * Fully releases COM references and defines the row and key types used when grouping printed
 * records. The key compares instrument type, range and registry number without regard to case, and
 * its hash is built from the same three fields.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace ZENTATIX;

internal sealed partial class PsvPrintService
{
    private static void ReleaseComObject(object? value)
    {
        // Null and non-COM values return early, so the Marshal call below only ever sees COM
        // wrappers.
        if (value == null || !Marshal.IsComObject(value))
        {
            return;
        }

        try
        {
            // Drops the wrapper's reference count to zero at once, so the object must not be used
            // after this call.
            Marshal.FinalReleaseComObject(value);
        }
        catch (ArgumentException)
        {
            // Already released or not actually a COM object instance.
        }
    }

    private sealed class PrintedGroupRow
    {
        public int FailedCount { get; set; }
        public int GroupCount { get; set; }
        public string? InstrumentName { get; set; }
        public string? InstrumentType { get; set; }
        public string? Notes { get; set; }
        public int PassedCount { get; set; }
        public string? RangeText { get; set; }
        public string? SerialNumberText { get; set; }
        public string? StickerNumberText { get; set; }
        public string? VerificationDocumentText { get; set; }
        public string? VerifierNameText { get; set; }
    }

    private sealed class PrintGroupKey : IEquatable<PrintGroupKey>
    {
        public string? InstrumentType { get; set; }
        public string? RangeText { get; set; }
        public string? RegistryNumber { get; set; }

        public bool Equals(PrintGroupKey? other)
        {
            // Null fields count as empty strings, so a key with a null RangeText equals one whose
            // RangeText is "".
            return other != null
                   && string.Equals(InstrumentType ?? string.Empty, other.InstrumentType ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(RangeText ?? string.Empty, other.RangeText ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(RegistryNumber ?? string.Empty, other.RegistryNumber ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object? obj) => Equals(obj as PrintGroupKey);

        public override int GetHashCode()
        {
            // Upper-casing each field keeps keys that differ only in case, such as "abc" and
            // "ABC", on the same hash, as Equals requires.
            return $"{(InstrumentType ?? string.Empty).ToUpperInvariant()}|{(RangeText ?? string.Empty).ToUpperInvariant()}|{(RegistryNumber ?? string.Empty).ToUpperInvariant()}".GetHashCode();
        }
    }
}
