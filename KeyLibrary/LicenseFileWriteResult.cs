namespace KeyLibrary
{
    /// <summary>
    /// Outcome of writing the local license file.
    /// </summary>
    public class LicenseFileWriteResult
    {
        public bool WasWriteSuccessful { get; }

        public LicenseFileWriteResult(bool wasWriteSuccessful)
        {
            WasWriteSuccessful = wasWriteSuccessful;
        }
    }
}
