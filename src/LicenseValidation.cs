using System;

/// <summary>
/// Result of a license validation
/// </summary>
/// <param name="IsEnabled">Whether the license is enabled</param>
/// <param name="Date">Date of the license</param>
/// <param name="Sequence">Sequence number</param>
/// <param name="Label">Label</param>
internal record LicenseValidation(bool IsEnabled, DateOnly? Date, int? Sequence, string Label);
