/*
 * Copies one file to a new file in 1 MB blocks and raises a progress event with a percentage after
 * each block. A handler can cancel by setting the ref flag. OnComplete fires after both streams
 * close, whether the copy finished or was cancelled.
 */
using System.IO;

namespace WelriDor
{
    public delegate void ProgressChangeDelegate(double Percentage, ref bool Cancel);
    public delegate void Completedelegate();

    public class FileCopier
    {
        public event ProgressChangeDelegate  OnProgressChanged;
        public event Completedelegate OnComplete;
        public string SourceFilePath { set; get; }
        public string DestFilePath { set; get; }

        public FileCopier(string Source, string Dest)
        {
            this.SourceFilePath = Source;
            this.DestFilePath = Dest;
            // Empty handlers let both events be raised without null checks.
            OnProgressChanged += new ProgressChangeDelegate(delegate (double Percentage, ref bool Cancel) { });
            OnComplete += new Completedelegate(delegate () { });
        }

        public void Copy()
        {
            byte[] buffer = new byte[1024 * 1024];
            bool Cancel = false;
            using (FileStream source = new FileStream(SourceFilePath, FileMode.Open, FileAccess.Read))
            {
                long fileLength = source.Length;
                // CreateNew throws if the destination already exists, so existing files are never
                // overwritten.
                using (FileStream dest = new FileStream(DestFilePath, FileMode.CreateNew, FileAccess.Write))
                {
                    long totalBytes = 0;
                    int currentBlockSize = 0;

                    while ((currentBlockSize = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        totalBytes += currentBlockSize;
                        // For example, a 3 MB file reports about 33.3, 66.7, then 100. An empty
                        // file reads nothing, so there is no division and no progress call.
                        double percentage = totalBytes * 100.0 / fileLength;

                        dest.Write(buffer, 0, currentBlockSize);

                        Cancel = false;
                        OnProgressChanged(percentage, ref Cancel);

                        if (Cancel == true)
                        {
                            break;
                        }
                    }
                }
            }

            OnComplete();
        }
    }
}
