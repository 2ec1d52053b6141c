internal enum LicenseType
{
    /// <summary>
    /// The free key: the trial.
    /// </summary>
    None,
    PromoCyveTor
}
