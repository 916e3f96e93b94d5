namespace BrateTor
{
    /// <summary>
    /// Program code pages that GlobalVariable.codepage is compared with.
    /// </summary>
    public static class eCodePage
    {
        public const int CodePageKorea = 949;
    }
}
