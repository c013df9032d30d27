namespace BrireTo.SelmeVex.LDCommon.Services
{
    /// <summary>
    /// Outcome of a translation. The HVM200 spellings are aliases of the same outcomes.
    /// </summary>
    public enum ServiceResponse
    {
        NA = -1,
        Success = 0,
        FileNotFound = 1,
        InvalidFileData = 2,
        HvmOutOfMemory_014_5705 = 3,
        FileInvalidSize = 4,
        WARNING = 5,
        Truncated = 6,
        ParseError = 7,
        Multiple = 8,
        BadLdBin = 9,
        OpenFileException = 10,
        InvalidData = 11,
        OutOfMemoryException = 12,
        ObsoleteFirmware = 13,

        SUCCESS = Success,
        ERROR_FILE_OPEN = FileNotFound,
        ERROR_MALFORMED_FILE = InvalidFileData,
        ERROR_MEMORY = HvmOutOfMemory_014_5705,
        ERROR_FILE_SIZE = FileInvalidSize
    }
}
