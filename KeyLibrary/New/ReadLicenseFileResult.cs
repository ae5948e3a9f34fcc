/*
 * Records the outcome of reading a license file, and its constructor allows only three states:
 * file missing with nothing else, file read with contents, or file present with a read error.
 */
using System;

namespace KeyLibrary.New
{
    public class ReadLicenseFileResult
    {
        public bool FileExists { get; }
        public Exception ReadError { get; }
        public string FileContents { get; }

        public ReadLicenseFileResult(bool fileExists, Exception readError, string fileContents)
        {
            if (readError != null && fileContents != null)
            {
                throw new InvalidOperationException("cannot have both file contents and an error");
            }
            if(fileContents != null && !fileExists)
            {
                throw new InvalidOperationException("cannot have non-null file contents if the file does not exist");
            }
            if(readError != null && !fileExists)
            {
                throw new InvalidOperationException("there should not be a read error if the file does not exist");
            }
            // An existing file must bring contents or an error; empty contents count as a
            // successful read, so only null means nothing was read.
            if(fileExists && readError == null && fileContents == null)
            {
                throw new InvalidOperationException("if there file exists, there must be either a non-null fileContents (potentially empty), or a readError");
            }
            FileExists = fileExists;
            ReadError = readError;
            FileContents = fileContents;
        }
    }
}
