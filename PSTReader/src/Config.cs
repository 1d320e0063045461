using System.Collections.Generic;
using System.Linq;

namespace PSTReader
{
    /// <summary>
    /// The application's configuration, stored as JSON: the opened-files history and the message
    /// list's column widths.
    /// </summary>
    public class Config
    {
        public List<FileRecord> FileHistory { get; set; } = new List<FileRecord>();   // Newest first
        public string ColumnsConfig { get; set; }   // MessageListView column widths (JSON)

        /// <summary>
        /// Puts the record first, replacing one with the same file name, and marks it open.
        /// </summary>
        public void AddFile(FileRecord record)
        {
            FileHistory.RemoveAll(entry => entry.FileName == record.FileName);
            record.IsOpened = true;
            FileHistory.Insert(0, record);
        }

        public void CloseFile(string fileName)
        {
            foreach (FileRecord record in FileHistory.Where(entry => entry.FileName == fileName))
            {
                record.IsOpened = false;
            }
        }

        /// <summary>
        /// Takes from the stored copy what this config lacks: records by file name, the newer
        /// LastUpdate winning, and the column widths.
        /// </summary>
        public void Merge(Config other)
        {
            if (other == null)
                return;

            foreach (FileRecord stored in other.FileHistory)
            {
                FileRecord own = FileHistory.FirstOrDefault(entry => entry.FileName == stored.FileName);

                if (own == null || stored.LastUpdate > own.LastUpdate)
                {
                    FileHistory.Remove(own);
                    FileHistory.Add(stored);
                }
            }

            FileHistory = FileHistory.OrderByDescending(entry => entry.LastUpdate).ToList();
            ColumnsConfig ??= other.ColumnsConfig;
        }
    }
}
