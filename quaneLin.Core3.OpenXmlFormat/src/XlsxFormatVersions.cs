namespace quaneLin.Core3.OpenXmlFormat
{
    /// <summary>
    /// The office version an xlsx file is opened and validated for.
    /// </summary>
    public enum XlsxFormatVersions
    {
        Office2007,
        Office2010
    }
}
